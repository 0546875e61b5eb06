/*
 * Maps the ArchivalFond entity to the ArchivalFonds table with EF Core's fluent builder. It caps
 * the audit name columns at 1000 characters, stores the audit dates as timestamp, requires the
 * fond number and name, and uses Id as the key.
 */
using System.Reflection.Emit;
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class ArchivalFondConfiguration : IEntityTypeConfiguration<ArchivalFond>
{
    public virtual void Configure(EntityTypeBuilder<ArchivalFond> builder)
    {
        builder.ToTable("ArchivalFonds");

        builder.Property(e => e.CreatedBy).HasMaxLength(1000);
        builder.Property(e => e.UpdatedBy).HasMaxLength(1000);
        builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
        builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");

        // Both identifying values are NOT NULL columns, so the database refuses a row that is
        // missing either one.
        builder.Property(e => e.FondNumber).HasMaxLength(100).IsRequired();
        builder.Property(e => e.FondName).HasMaxLength(500).IsRequired();
        builder.HasKey(e => e.Id);
    }
}

/*
 * Maps the Archive entity to the Archives table with EF Core's fluent builder when the model is
 * built. It caps text lengths, marks which columns allow NULL, gives ParentId and Level database
 * defaults, and stores the audit and check dates as timestamp columns.
 */
using System.Reflection.Emit;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class ArchiveConfiguration : IEntityTypeConfiguration<Archive>
{
    public virtual void Configure(EntityTypeBuilder<Archive> builder)
    {
        builder.ToTable("Archives");

        builder.Property(e => e.Name).HasMaxLength(250).IsRequired();
        // With a database default configured, EF Core leaves a property out of the INSERT while it
        // holds its CLR default. So an Archive added with ParentId null is stored with 0, not
        // NULL.
        builder.Property(e => e.ParentId).HasDefaultValue(0).IsRequired(false);
        builder.Property(e => e.Note).HasMaxLength(250).IsRequired(false);
        builder.Property(e => e.IsChildren).IsRequired();
        builder.Property(e => e.PhysicalWareHouseId).IsRequired(false);
        builder.Property(e => e.DataStoredOn).IsRequired(false);
        // The same default rule applies here: an insert that leaves Level at its CLR default is
        // written as 1.
        builder.Property(e => e.Level).HasDefaultValue(1).IsRequired();
        builder.Property(e => e.CreatedBy).HasMaxLength(1000);
        builder.Property(e => e.UpdatedBy).HasMaxLength(1000);
        builder.Property(e => e.UserCheckBy1).HasMaxLength(1000);
        builder.Property(e => e.UserCheckBy2).HasMaxLength(1000);
        builder.Property(e => e.UserCheckByArc1).HasMaxLength(1000);
        builder.Property(e => e.UserCheckByArc2).HasMaxLength(1000);
        builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
        builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
        // The four check dates use the same timestamp column type as the audit dates.
        builder.Property(e => e.DateCheck1).HasColumnType("timestamp");
        builder.Property(e => e.DateCheck2).HasColumnType("timestamp");
        builder.Property(e => e.DateCheckArc1).HasColumnType("timestamp");
        builder.Property(e => e.DateCheckArc2).HasColumnType("timestamp");

        builder.Property(e => e.FolderClId).HasMaxLength(250).IsRequired(false);
        builder.Property(e => e.Password).HasMaxLength(250).IsRequired(false);
    }
}

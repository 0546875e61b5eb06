/*
 * Maps SampleConfigDocument to the SampleConfigDocuments table, making name, template type,
 * template path, confirmation flag and file name mandatory while note and change reason may be
 * null. The folder and file-name structure strings are capped at 500 characters but left to
 * convention for nullability, and audit times use the timestamp column type.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class SampleDocumentConfiguration : IEntityTypeConfiguration<SampleConfigDocument>
{
    public virtual void Configure(EntityTypeBuilder<SampleConfigDocument> builder)
    {
        builder.ToTable("SampleConfigDocuments");

        builder.Property(e => e.Name)
            .HasMaxLength(500)
            .IsRequired();

        builder.Property(e => e.Note)
            .HasMaxLength(1000)
            .IsRequired(false);

        builder.Property(e => e.FolderStructure)
            .HasMaxLength(500);

        builder.Property(e => e.FileNameStructure)
            .HasMaxLength(500);

        // IsRequired forces a NOT NULL column here even if the entity declares the property
        // nullable.
        builder.Property(e => e.TemplateType)
            .IsRequired();

        builder.Property(e => e.TemplatePath)
            .HasMaxLength(1000)
            .IsRequired();

        builder.Property(e => e.IsConfirm)
            .IsRequired();

        builder.Property(e => e.FileName)
            .HasMaxLength(500)
            .IsRequired();

        builder.Property(e => e.CreatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.CreatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UpdatedAt)
            .HasColumnType("timestamp");
        
        // ReasonChange is nullable, so a record with no stated change reason can still be saved.
        builder.Property(e => e.ReasonChange)
            .HasMaxLength(500)
            .IsRequired(false);
    }
}

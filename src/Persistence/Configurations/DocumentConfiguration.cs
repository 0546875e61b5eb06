/*
 * Maps the Document entity onto the Documents table for Entity Framework Core, which calls
 * Configure while building the model. Most optional fields are marked nullable, text columns get
 * length caps, and the audit, check, scan and OCR times use the timestamp column type. Properties
 * not named here fall back to EF Core conventions.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class DocumentConfiguration : IEntityTypeConfiguration<Document>
{
    public virtual void Configure(EntityTypeBuilder<Document> builder)
    {
        builder.ToTable("Documents");

        builder.Property(e => e.FolderId)
            .IsRequired(false);

        builder.Property(e => e.FileName)
            .HasMaxLength(250)
            .IsRequired(false);

        builder.Property(e => e.Path)
            .HasMaxLength(250)
            .IsRequired(false);

        builder.Property(e => e.SampleConfigDocumentId)
            .IsRequired(false);

        // Precision 18 with scale 2 keeps two digits after the point and sixteen before it, so the
        // largest value is 9999999999999999.99 and a size such as 10.456 cannot keep its third
        // decimal.
        builder.Property(e => e.Size)
            .HasColumnType("decimal(18,2)")
            .IsRequired(false);

        builder.Property(e => e.JsonContent)
            .IsRequired(false);

        builder.Property(e => e.IsCheckFirst)
            .IsRequired(false);

        builder.Property(e => e.IsCheckSecond)
            .IsRequired(false);

        builder.Property(e => e.OcrStatus)
            .IsRequired(false);

        builder.Property(e => e.CreatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.UserCheckBy1)
            .HasMaxLength(1000);

        builder.Property(e => e.UserCheckBy2)
            .HasMaxLength(1000);

        // Each date column repeats the explicit timestamp type, so a new date property on Document
        // needs its own line here to match the others.
        builder.Property(e => e.CreatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UpdatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.DateCheck1)
            .HasColumnType("timestamp");

        builder.Property(e => e.DateCheck2)
            .HasColumnType("timestamp");

        builder.Property(e => e.OcrAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UserOcr)
            .IsRequired(false);

        builder.Property(e => e.UserScan)
            .HasMaxLength(250);

        builder.Property(e => e.ScanAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UserOcrBy)
            .HasMaxLength(250);

        builder.Property(e => e.JsonGeneralData)
            .IsRequired(false);
        
        builder.Property(e => e.JsonOlData)
            .IsRequired(false);
    }
}

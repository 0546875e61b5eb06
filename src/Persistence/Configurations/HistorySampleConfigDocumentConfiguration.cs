/*
 * Maps HistorySampleConfigDocument rows to the HistorySampleConfigDocuments table, storing the
 * configuration JSON as nullable text and the audit fields with length caps and the timestamp
 * type.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class HistorySampleConfigDocumentConfiguration : IEntityTypeConfiguration<HistorySampleConfigDocument>
{
    public virtual void Configure(EntityTypeBuilder<HistorySampleConfigDocument> builder)
    {
        builder.ToTable("HistorySampleConfigDocuments");

        // The text column type leaves the JSON without a length cap, unlike the audit name columns
        // below.
        builder.Property(x => x.ConfigJson)
            .HasColumnType("text")
            .IsRequired(false);
        
        builder.Property(e => e.CreatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.CreatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UpdatedAt)
            .HasColumnType("timestamp");
    }
}

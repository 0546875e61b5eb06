/*
 * Maps document history rows to the DocumentHistories table, requiring the document id while
 * leaving the content and the general and OL JSON payloads nullable; audit times use the timestamp
 * type.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class DocumentHistoriesConfiguration : IEntityTypeConfiguration<DocumentHistory>
{
    public virtual void Configure(EntityTypeBuilder<DocumentHistory> builder)
    {
        builder.ToTable("DocumentHistories");

        // IsRequired makes the column NOT NULL, so a history row cannot be saved without a
        // document id.
        builder.Property(e => e.DocumentId)
            .IsRequired();

        builder.Property(e => e.JsonContent)
            .IsRequired(false);

        builder.Property(e => e.CreatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.CreatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UpdatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.JsonGeneralData)
            .IsRequired(false);

        builder.Property(e => e.JsonOlData)
            .IsRequired(false);
    }
}

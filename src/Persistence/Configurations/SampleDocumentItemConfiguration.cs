/*
 * Maps SampleConfigItemDocument rows to the SampleConfigItemDocuments table, where name, required
 * flag, type, source, column and search flag must be present. The SampleConfigDocumentId and
 * GroupId links, code, order, and the MinLength and MaxLength values are nullable, so an item can
 * be saved without a SampleConfigDocumentId.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class SampleDocumentItemConfiguration : IEntityTypeConfiguration<SampleConfigItemDocument>
{
    public virtual void Configure(EntityTypeBuilder<SampleConfigItemDocument> builder)
    {
        builder.ToTable("SampleConfigItemDocuments");

        builder.Property(e => e.SampleConfigDocumentId)
            .IsRequired(false);

        builder.Property(e => e.Code)
            .HasMaxLength(250)
            .IsRequired(false);

        builder.Property(e => e.Name)
            .HasMaxLength(500)
            .IsRequired();

        builder.Property(e => e.Order)
            .IsRequired(false);

        builder.Property(e => e.Required)
            .IsRequired();

        builder.Property(e => e.Type)
            .IsRequired();

        // Note uses the text type, so unlike Name it has no length cap.
        builder.Property(e => e.Note)
            .HasColumnType("text");

        builder.Property(e => e.GroupId)
            .IsRequired(false);

        builder.Property(e => e.Source).IsRequired();

        builder.Property(e => e.Col).IsRequired();

        // MinLength and MaxLength are ordinary data columns on the entity, not EF column length
        // settings; both may be null.
        builder.Property(e => e.MinLength)
            .IsRequired(false);

        builder.Property(e => e.MaxLength)
            .IsRequired(false);

        builder.Property(e => e.CreatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(1000);

        builder.Property(e => e.CreatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.UpdatedAt)
            .HasColumnType("timestamp");

        builder.Property(e => e.IsSearch)
            .IsRequired();
    }
}

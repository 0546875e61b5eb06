/*
 * Configures the enddocument table through the shared base class with a Guid type argument,
 * requiring a storage unit id and capping the page description and condition text fields.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class EndDocumentConfiguration : EntityBaseConfiguration<EndDocument, Guid>
{
    public override void Configure(EntityTypeBuilder<EndDocument> builder)
    {
        base.Configure(builder);
        builder.ToTable("enddocument");

        builder.Property(x => x.StorageUnitId)
            .IsRequired();
        builder.Property(x => x.TotalPagesInWords)
            .HasMaxLength(1024);
        builder.Property(x => x.DuplicatePages)
            .HasMaxLength(512);
        builder.Property(x => x.MissingPages)
            .HasMaxLength(512);
        builder.Property(x => x.IndexPages)
            .HasMaxLength(512);
        // Physical condition allows the longest text here, up to 2000 characters.
        builder.Property(x => x.PhysicalCondition)
            .HasMaxLength(2000);
    }
}

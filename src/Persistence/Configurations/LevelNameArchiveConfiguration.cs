/*
 * Configures the LevelNamesArchives table through the shared base class, where header name, code
 * and level are each required and capped at 250 characters.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class LevelNameArchiveConfiguration: EntityBaseConfiguration<LevelNameArchive, Guid>
{
    public override void Configure(EntityTypeBuilder<LevelNameArchive> builder)
    {
        // The base setup runs first, so the table name and rules below are applied on top of it.
        base.Configure(builder);
        builder.ToTable("LevelNamesArchives");
        
        builder.Property(e => e.HeaderName)
            .HasMaxLength(250).IsRequired();

        builder.Property(e => e.Code)
            .HasMaxLength(250).IsRequired();

        builder.Property(e => e.Level)
            .HasMaxLength(250).IsRequired();
    }
}

/*
 * EF Core mapping for SyncHistory. It names the table after the class, stores the sync, created
 * and updated dates as timestamp columns, and caps Status, SyncByUserId and SyncByUser at 1000
 * characters.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class SyncHistoryConfiguration : IEntityTypeConfiguration<SyncHistory>
    {
        public virtual void Configure(EntityTypeBuilder<SyncHistory> builder)
        {
            // No key is configured here, so EF Core's key convention has to find one on the
            // entity.
            builder.ToTable(nameof(SyncHistory));
            builder.Property(e => e.SyncDate).HasColumnType("timestamp");
			builder.Property(e => e.Status).HasMaxLength(1000);
			builder.Property(e => e.SyncByUserId).HasMaxLength(1000);
			builder.Property(e => e.SyncByUser).HasMaxLength(1000);
			builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
			builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
		}
    }

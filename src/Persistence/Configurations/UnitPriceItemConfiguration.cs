/*
 * EF Core mapping for UnitPriceItem on the UnitPriceItems table. Each row carries a required
 * UnitPriceId, shift name, start and end times, price and unit. Audit names are capped at 1000
 * characters and audit dates stored as timestamp.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class UnitPriceItemConfiguration : IEntityTypeConfiguration<UnitPriceItem>
    {
        public virtual void Configure(EntityTypeBuilder<UnitPriceItem> builder)
        {
            builder.ToTable("UnitPriceItems");

            // Only the column is marked required here; no relationship to UnitPrice is configured
            // in this mapping.
            builder.Property(e => e.UnitPriceId).IsRequired(true);
			builder.Property(e => e.Shift).HasMaxLength(50).IsRequired(true);
			// The time column type holds time of day only; a shift from 22:00 to 06:00 has
			// ShiftEnd earlier than ShiftStart.
			builder.Property(e => e.ShiftStart).HasColumnType("time").IsRequired(true);
			builder.Property(e => e.ShiftEnd).HasColumnType("time").IsRequired(true);
			// Price and Unit get no length or precision here, so conventions decide their column
			// types.
			builder.Property(e => e.Price).IsRequired(true);
			builder.Property(e => e.Unit).IsRequired(true);
			builder.Property(e => e.CreatedBy).HasMaxLength(1000);
            builder.Property(e => e.UpdatedBy).HasMaxLength(1000);
			builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
			builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
		}
    }

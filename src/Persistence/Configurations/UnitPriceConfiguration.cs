/*
 * EF Core mapping for UnitPrice on the UnitPrices table. It sets a required Type of up to 200
 * characters, required EffectiveDate and ExpiryDate timestamp columns, audit names up to 1000
 * characters and timestamp audit dates.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class UnitPriceConfiguration : IEntityTypeConfiguration<UnitPrice>
    {
        public virtual void Configure(EntityTypeBuilder<UnitPrice> builder)
        {
            builder.ToTable("UnitPrices");

            builder.Property(e => e.Type).HasMaxLength(200).IsRequired(true);
			// Both validity bounds are required, so every price row stores both an effective date
			// and an expiry date.
			builder.Property(e => e.EffectiveDate).HasColumnType("timestamp").IsRequired(true);
			builder.Property(e => e.ExpiryDate).HasColumnType("timestamp").IsRequired(true);
			builder.Property(e => e.CreatedBy).HasMaxLength(1000);
            builder.Property(e => e.UpdatedBy).HasMaxLength(1000);
			builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
			builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
		}
    }

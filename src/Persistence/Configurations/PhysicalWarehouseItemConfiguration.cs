/*
 * Configures the PhysicalWarehouseItems table through the shared base class, requiring a name and
 * a PhysicalWarehouseId while TypeLocation and ParentId may be null. Audit names are capped at
 * 1000 characters and audit times use the timestamp type.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class PhysicalWarehouseItemConfiguration: EntityBaseConfiguration<PhysicalWarehouseItem, Guid>
{
    public override void Configure(EntityTypeBuilder<PhysicalWarehouseItem> builder)
    {
        base.Configure(builder);
        builder.ToTable("PhysicalWarehouseItems");

        builder.Property(e => e.Name)
            .HasMaxLength(250).IsRequired();

        builder.Property(e => e.TypeLocation)
            .HasMaxLength(250).IsRequired(false);

        // Leaving ParentId nullable lets an item be saved with no parent value, while
        // PhysicalWarehouseId below is a NOT NULL column.
        builder.Property(e => e.ParentId)
            .IsRequired(false);
        
        builder.Property(e => e.PhysicalWarehouseId).IsRequired();
        
        // The audit columns are set explicitly here, on top of whatever the base configuration
        // applies.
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

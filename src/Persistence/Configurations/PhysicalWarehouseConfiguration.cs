/*
 * Configures the PhysicalWarehouses table through the shared base class: name and code are
 * required, while address and image may be null, all four limited to 250 characters.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class PhysicalWarehouseConfiguration: EntityBaseConfiguration<PhysicalWarehouse, int>
{
    public override void Configure(EntityTypeBuilder<PhysicalWarehouse> builder)
    {
        // Calling the base first means any setting made here for the same property replaces the
        // base's.
        base.Configure(builder);
        builder.ToTable("PhysicalWarehouses");

        builder.Property(e => e.Name)
            .HasMaxLength(250)
            .IsRequired();

        builder.Property(e => e.Code)
            .HasMaxLength(250)
            .IsRequired();

        builder.Property(e => e.Address)
            .HasMaxLength(250)
            .IsRequired(false);

        builder.Property(e => e.Img)
            .HasMaxLength(250)
            .IsRequired(false);
    }
}

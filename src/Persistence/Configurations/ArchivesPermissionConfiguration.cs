/*
 * Maps ArchivesPermission onto the ArchivesPermissions table for Entity Framework Core:
 * PermissionTypeId is required, the two permission strings are sized to 20 characters and the
 * creator and updater names to 1000.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class ArchivesPermissionConfiguration : IEntityTypeConfiguration<ArchivesPermission>
{
    public void Configure(EntityTypeBuilder<ArchivesPermission> builder)
    {
        builder.ToTable("ArchivesPermissions");

        builder.Property(e => e.PermissionTypeId).IsRequired();
        builder.Property(e => e.ArchivePermission).HasMaxLength(20);
        builder.Property(e => e.DocumentPermissionsInArchive).HasMaxLength(20);
        builder.Property(e => e.CreatedBy).HasMaxLength(1000);
        builder.Property(e => e.UpdatedBy).HasMaxLength(1000);
    }
}

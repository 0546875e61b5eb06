/*
 * Configures the documentform table through the shared base class, with form code and name
 * required and capped at 128 and 256 characters, and the description at 1000.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class DocumentFormConfiguration : EntityBaseConfiguration<DocumentForm, int>
{
    public override void Configure(EntityTypeBuilder<DocumentForm> builder)
    {
        // Calling the base first means settings made below for the same properties replace the
        // base's.
        base.Configure(builder);
        builder.ToTable("documentform");

        builder.Property(x => x.FormCode)
            .HasMaxLength(128)
            .IsRequired();

        builder.Property(x => x.FormName)
            .HasMaxLength(256)
            .IsRequired();

        builder.Property(x => x.Description)
            .HasMaxLength(1000);
    }
}

/*
 * EF Core mapping for TemplateForm on the templateform table. It builds on the shared
 * EntityBaseConfiguration for int-keyed entities, then caps the file name, file path, S3 key and
 * bucket lengths and links each form to a DocumentForm.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class TemplateFormConfiguration : EntityBaseConfiguration<TemplateForm, int>
{
    public override void Configure(EntityTypeBuilder<TemplateForm> builder)
    {
        // Runs the base configuration first, so the settings below add to or override what it
        // sets.
        base.Configure(builder);
        builder.ToTable("templateform");
        builder.Property(x => x.TemplateFileName).HasMaxLength(512);
        builder.Property(x => x.TemplateFilePath).HasMaxLength(1024);
        builder.Property(x => x.S3Key).HasMaxLength(1024);
        builder.Property(x => x.S3BucketName).HasMaxLength(256);
        // WithMany() configures no inverse collection; deleting a DocumentForm also deletes the
        // TemplateForm rows that reference it through DocumentFormId.
        builder.HasOne(x => x.DocumentForm).WithMany().HasForeignKey(x => x.DocumentFormId).OnDelete(DeleteBehavior.Cascade);
    }
}

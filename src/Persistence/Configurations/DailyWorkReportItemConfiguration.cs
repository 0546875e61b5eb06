/*
 * Maps DailyWorkReportItem to the singular DailyWorkReportItem table, with columns and relations
 * left to Entity Framework Core's conventions.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class DailyWorkReportItemConfiguration : IEntityTypeConfiguration<DailyWorkReportItem>
{
    public void Configure(EntityTypeBuilder<DailyWorkReportItem> builder)
    {
        builder.ToTable("DailyWorkReportItem");
    }
}

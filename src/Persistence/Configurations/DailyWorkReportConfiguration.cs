/*
 * Maps DailyWorkReport to the DailyWorkReport table; columns, keys and relations follow Entity
 * Framework Core's conventions.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class DailyWorkReportConfiguration : IEntityTypeConfiguration<DailyWorkReport>
{
    public void Configure(EntityTypeBuilder<DailyWorkReport> builder)
    {
        builder.ToTable("DailyWorkReport");
    }
}

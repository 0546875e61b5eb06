/*
 * Maps Attendance to the Attendances table; every other column follows Entity Framework Core's
 * conventions.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class AttendanceConfiguration : IEntityTypeConfiguration<Attendance>
{
    public void Configure(EntityTypeBuilder<Attendance> builder)
    {
        builder.ToTable("Attendances");
    }
}

/*
 * Maps AttendanceItem to the AttendanceItems table and stores HourStart and HourEnd as SQL time
 * columns; remaining properties follow Entity Framework Core's conventions.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class AttendanceItemConfiguration : IEntityTypeConfiguration<AttendanceItem>
{
    public void Configure(EntityTypeBuilder<AttendanceItem> builder)
    {
        builder.ToTable("AttendanceItems");

        // Like the unit-price shifts, the hours carry no date part.
        builder.Property(e => e.HourStart).HasColumnType("time");
        builder.Property(e => e.HourEnd).HasColumnType("time");
    }
}

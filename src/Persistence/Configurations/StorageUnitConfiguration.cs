/*
 * EF Core mapping for StorageUnit. It names the table after the class and keys it on Id. It caps
 * column lengths, marks Number, ArchiveId, Name and Term required, and stores the period dates and
 * audit dates as timestamp columns.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class StorageUnitConfiguration : IEntityTypeConfiguration<StorageUnit>
    {
        public virtual void Configure(EntityTypeBuilder<StorageUnit> builder)
        {
            // nameof keeps the table name equal to the class name, so renaming the class changes
            // the table name in the next migration.
            builder.ToTable(nameof(StorageUnit));
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Number).HasMaxLength(50).IsRequired();
			builder.Property(x =>x.ArchiveId).HasMaxLength(50).IsRequired();
			builder.Property(x => x.Name).HasMaxLength(2000).IsRequired();
			builder.Property(x =>x.ArchivalFondId).HasMaxLength(50);
			builder.Property(x => x.Term).HasMaxLength(50).IsRequired();
            builder.Property(x => x.StoragePeriod).HasMaxLength(50);
            // TotalPages and TotalDocuments get no extra facets here, so EF Core conventions
            // decide their column type and nullability.
            builder.Property(x => x.TotalPages);
			builder.Property(x => x.TotalDocuments);
			// The explicit timestamp column type replaces the provider's default DateTime mapping
			// for the start and end dates.
			builder.Property(e => e.StartDate).HasColumnType("timestamp");
			builder.Property(e => e.EndDate).HasColumnType("timestamp");
			builder.Property(x => x.IndexNumber).HasMaxLength(50);
            builder.Property(x => x.BoxNumber).HasMaxLength(50);
            builder.Property(x => x.Box).HasMaxLength(255);
            builder.Property(x => x.CreatedById);
            builder.Property(x => x.UpdatedById);
            // Audit name columns are capped at 255 characters, while the audit id columns above
            // keep their conventional types.
            builder.Property(x => x.CreatedBy).HasMaxLength(255);
			builder.Property(x => x.UpdatedBy).HasMaxLength(255);
            builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
            builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
        }
    }

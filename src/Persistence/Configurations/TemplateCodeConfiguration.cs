/*
 * EF Core mapping for TemplateCode on the TemplateCodes table. Audit names are capped at 1000
 * characters and audit dates stored as timestamp. Code, Description, FunctionStatus and
 * FunctionType are optional and capped at 250, while Name and DataType are required.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class TemplateCodeConfiguration : IEntityTypeConfiguration<TemplateCode>
    {
        public virtual void Configure(EntityTypeBuilder<TemplateCode> builder)
        {
            builder.ToTable("TemplateCodes");
			builder.Property(e => e.CreatedBy).HasMaxLength(1000);
			builder.Property(e => e.UpdatedBy).HasMaxLength(1000);
			builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
			builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
			// IsRequired(false) makes these columns nullable even where the property type alone
			// would make EF Core treat them as required.
			builder.Property(e => e.Code).HasMaxLength(250).IsRequired(false);
            builder.Property(e => e.Description).HasMaxLength(250).IsRequired(false);
			builder.Property(e => e.FunctionStatus).HasMaxLength(250).IsRequired(false);
			builder.Property(e => e.FunctionType).HasMaxLength(250).IsRequired(false);
			// Name and DataType become NOT NULL columns, so rows with a null in either are
			// rejected by the database.
			builder.Property(e => e.Name).HasMaxLength(250).IsRequired(true);
			builder.Property(e => e.DataType).HasMaxLength(50).IsRequired(true);
		}
    }

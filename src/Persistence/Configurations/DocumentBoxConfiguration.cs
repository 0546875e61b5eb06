/*
 * Maps DocumentBox to the DocumentBox table; all columns follow Entity Framework Core's default
 * conventions.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Ocr.Api.Persistence.Configurations;

public class DocumentBoxConfiguration : IEntityTypeConfiguration<DocumentBox>
{
    public void Configure(EntityTypeBuilder<DocumentBox> builder)
    {
        builder.ToTable("DocumentBox");
    }
}

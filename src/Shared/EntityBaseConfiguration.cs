/*
 * Shared EF Core mapping for audited entities: each derived configuration inherits Configure,
 * which maps the common BaseEntity columns, and may override it to add its own.
 */
using ALSAVAN.Shared.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALSAVAN.Shared.Common.Bases.Configurations;

/// <summary>Key on Id, Status defaulting to active, audit times as timestamp without time zone.</summary>
public abstract class EntityBaseConfiguration<TEntity, TKey> : IEntityTypeConfiguration<TEntity>
    where TEntity : AbstractEntity<TKey>
{
    /// <summary>
    /// An override that does not call this base version loses the key and these column settings.
    /// </summary>
    public virtual void Configure(EntityTypeBuilder<TEntity> builder)
    {
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Status).HasDefaultValue(ApiEnums.EntityStatus.ACTIVE);
        builder.Property(e => e.CreatedAt).HasColumnType("timestamp");
        builder.Property(e => e.UpdatedAt).HasColumnType("timestamp");
    }
}

using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Shared.Common.Bases;

/// <summary>Key, status, company and the audit times that ALSAVANDbContext stamps on save.</summary>
public class BaseEntity<TKey>
{
    public TKey Id { get; set; }
    public ApiEnums.EntityStatus Status { get; set; } = ApiEnums.EntityStatus.ACTIVE;
    public int? CompanyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class BaseEntity : BaseEntity<int>
{
}

namespace ALSAVAN.Shared.Common.Bases;

/// <summary>BaseEntity plus who created and last changed the row.</summary>
public class AbstractEntity<TKey> : BaseEntity<TKey>
{
    public string CreatedBy { get; set; }
    public long? CreatedById { get; set; }
    public string UpdatedBy { get; set; }
    public long? UpdatedById { get; set; }
}

public class AbstractEntity : AbstractEntity<int>
{
}

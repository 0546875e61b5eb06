using System;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class PhysicalWarehouse
{
    public int Id { get; set; }

    /// <summary>
    /// Code and Name are non-null text with no length limit. No uniqueness rule is set on Code.
    /// </summary>
    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    /// <summary>
    /// An unset value of 0 is sent as given. Only an insert that leaves the column out gets the
    /// database default of 1.
    /// </summary>
    public int Status { get; set; }

    public string? Img { get; set; }

    public string? Address { get; set; }

    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }
}

using System;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class LevelNameArchive
{
    public Guid Id { get; set; }

    public string HeaderName { get; set; } = null!;

    public string Code { get; set; } = null!;

    public int? Level { get; set; }

    /// <summary>
    /// An unset value of 0 is sent as given. Only an insert that leaves the column out gets the
    /// database default of 1.
    /// </summary>
    public int Status { get; set; }

    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }
}

using System;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class SampleConfigItemDocument
{
    public Guid Id { get; set; }

    /// <summary>
    /// Code of document
    /// </summary>
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public int Type { get; set; }

    /// <summary>
    /// Sample of type 2
    /// </summary>
    public Guid? GroupId { get; set; }
    public string? Note { get; set; }
    public bool Required { get; set; }
    public bool IsSearch { get; set; }
    /// <summary>
    /// Mapped to a column named "order". Npgsql quotes the name, which lets the SQL keyword work as
    /// a column name.
    /// </summary>
    public int? Order { get; set; }

    public int? CompanyId { get; set; }
    /// <summary>
    /// Links to SampleConfigDocument.Id by value only. A null value leaves the item detached from
    /// any template.
    /// </summary>
    public int? SampleConfigDocumentId { get; set; }

    /// <summary>
    /// 1: dang su dung
    /// 2: khong su dung
    /// 3: da xoa
    /// </summary>
    public int Status { get; set; }

    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public long? UpdatedById { get; set; }
}

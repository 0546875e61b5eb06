using System;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class SampleConfigDocument
{
    public int Id { get; set; }

    /// <summary>
    /// Original name of sample file
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Path-Save sample file
    /// </summary>
    public string TemplatePath { get; set; } = null!;

    public string? Note { get; set; }

    /// <summary>
    /// 1: new template
    /// 2: already have template
    /// 3: document type analysised
    /// </summary>
    public int SampleConfigDocumentStatus { get; set; }

    /// <summary>
    /// 1: delete
    /// 2: inactive
    /// 3: active
    /// </summary>
    public int Status { get; set; }

    /// <summary>
    /// 1 : default document type 
    /// 2 : document type of company 
    /// </summary>
    public int? Type { get; set; }

    public bool? IsConfirm { get; set; } // true: confirm, false: not confirm, null: not set

    public string? ReasonChange { get; set; }

    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }

    /// <summary>
    /// The model marks filename as required, so a null value fails on save even though the property
    /// is nullable here.
    /// </summary>
    public string? FileName { get; set; }
}

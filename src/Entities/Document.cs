using System;
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class Document
{
    public int Id { get; set; }

    public int? Type { get; set; }

    public int Status { get; set; }

    public int? FolderId { get; set; }

    public string? JsonGeneralData { get; set; }

    public string? JsonContent { get; set; }

    public string? JsonOlData { get; set; }

    public int? SampleConfigDocumentId { get; set; }

    /// <summary>
    /// Stored as decimal(18,2), so values are rounded to two decimal places when saved.
    /// </summary>
    public decimal? Size { get; set; }

    public string? FileName { get; set; }

    public string? Path { get; set; }

    public int? CheckStatus { get; set; }
    public long? UserCheck1 { get; set; }
    public string? UserCheckBy1 { get; set; }
    public long? UserCheck2 { get; set; }
    public string? UserCheckBy2 { get; set; }

    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }

    public long? ConfigParamId { get; set; }

    // ocr
    public int? OcrStatus { get; set; } // ocr and search
    /// <summary>
    /// Stored as unbounded numeric, so the full decimal precision is kept.
    /// </summary>
    public decimal? OcrPercentage { get; set; }
    public DateTime? DateCheck1 { get; set; }
    public DateTime? DateCheck2 { get; set; }

    public bool? IsCheckFirst { get; set; }
    public bool? IsCheckSecond { get; set; }

    /// <summary>
    /// A 32-bit page count for one document; Archive.NumberPage is 64-bit.
    /// </summary>
    public int? NumberPage { get; set; }
    public int? PhysicalWarehouseId { get; set; }
}

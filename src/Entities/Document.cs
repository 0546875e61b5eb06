using System;
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class Document
{
    // ocr
    public string? ProccessingTime { get; set; }
    /// <summary>s3:// addresses of the recognition result (text) and data (fields) files.</summary>
    public string? PartText { get; set; }
    public string? PartJson { get; set; }
    /// <summary>JSON state of the batch the document was sent in; IsLast marks its last result.</summary>
    public string? BatchInfo { get; set; }
    public bool? IsLast { get; set; }
    /// <summary>Edited after a check had been passed.</summary>
    public bool? IsModify { get; set; }

    public int? PhysicalWarehouseId { get; set; }
}

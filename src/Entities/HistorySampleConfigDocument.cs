using System;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class HistorySampleConfigDocument
{
    public Guid Id { get; set; }
    /// <summary>
    /// A non-null int, so every history row points at a template id. There is no foreign key in the
    /// model, so a missing template is not rejected.
    /// </summary>
    public int SampleConfigDocumentId { get; set; }
    public int? CompanyId { get; set; }


    ///<summary>
    ///Config Json
    ///</summary>
    public string? ConfigJson { get; set; }

    ///<summary>
    ///1: actived
    ///0: inactived
    ///</summary>
    public int Status { get; set; }

    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public long? UpdatedById { get; set; }
}

using System;
using System.Collections.Generic;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class Archive
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    /// <summary>
    /// Stored as a PostgreSQL bigint[] column, so the whole list is read and written as one value
    /// rather than as rows in a join table.
    /// </summary>
    public List<long>? PermissionUserId { get; set; }

    /// <summary>
    /// Number of files
    /// </summary>
    public int? NumberFile { get; set; }

    /// <summary>
    /// If left null on insert, the database fills in 1 from its column default.
    /// </summary>
    public int? Level { get; set; }

    /// <summary>
    /// If left null on insert, the database stores 0 from its column default, not NULL.
    /// </summary>
    public int? ParentId { get; set; }

    public bool? IsChildren { get; set; }

    public int? physicalwarehouseid { get; set; }

    public string? password { get; set; }


    /// <summary>
    /// 1: actived, 0: inactived
    /// </summary>
    public int Status { get; set; }

    public string? Note { get; set; }

    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }


    public int? DataStoredOn { get; set; }

    public bool? IsArc { get; set; }

    // ai check
    public bool? IsCheck1 { get; set; }
    public int? NumberFileCheck { get; set; }
    public bool? IsCheck2 { get; set; }

    // OCR
    public int? NumberFileOcr { get; set; }
    /// <summary>
    /// Held as a 64-bit count, while Document.NumberPage is a 32-bit int, so page totals summed
    /// across many documents have room to grow.
    /// </summary>
    public long? NumberPage { get; set; }
}

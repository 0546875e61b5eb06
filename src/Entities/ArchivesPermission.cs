using System;
using System.Collections.Generic;
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class ArchivesPermission
{
    public Guid Id { get; set; }

    public int ArchiveId { get; set; }
    /// <summary>
    /// Both id lists map to bigint[] columns; PermissionTypeId must be non-null when saving, while
    /// PermissionUserId may be null.
    /// </summary>
    public List<long>? PermissionUserId { get; set; }

    public int PermissionType { get; set; }
    /// <summary>
    /// Limited to 20 characters in the database, so longer values fail on save.
    /// </summary>
    public string? ArchivePermission { get; set; }
    public List<long>? PermissionTypeId { get; set; }

    #region document-permission

    /// <summary>
    /// Also limited to 20 characters in the database.
    /// </summary>
    public string? DocumentPermissionsInArchive { get; set; } // view, edit, print,...
    public int? DocumentUserType { get; set; } // 1 - personnal, 2 - group of department,....

    #endregion

    public int Status { get; set; }

    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }
}

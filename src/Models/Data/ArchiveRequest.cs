/*
 * Extends the Archive entity with a SetPermissionForSub flag, false by default, and an optional
 * list of ArchivesPermission entries.
 */
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class ArchiveRequest : Archive
{
    public bool?                     SetPermissionForSub { get; set; } = false;
    public List<ArchivesPermission>? listArchivesPermission { get; set; }
}

/*
 * Sync run record with a date, a status, a byte Type and the user id and name. It derives from
 * BaseEntity, not AbstractEntity.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class SyncHistory : BaseEntity
{
    public DateTime SyncDate { get; set; }
    public string SyncStatus { get; set; }
    public byte Type { get; set; }
    public long SyncByUserId { get; set; }
    public string SyncByUser { get; set; }
}

/*
 * Guid-keyed attendance record for a WorkDate, with an optional NumberUser and a byte Type.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class Attendance : AbstractEntity<Guid>
{
    public DateTime WorkDate { get; set; }
    public int? NumberUser { get; set; }
    public byte Type { get; set; }
}

/*
 * Guid-keyed line that ties an Attendance, through AttendanceId, to a user and a UnitPriceItem.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class AttendanceItem : AbstractEntity<Guid>
{
    public Guid AttendanceId { get; set; }
    public int UnitPriceItemId { get; set; }
    public long UserId { get; set; }
    /// <summary>
    /// Start and end are nullable TimeSpans, so either one may be unset.
    /// </summary>
    public TimeSpan? HourStart { get; set; }
    public TimeSpan? HourEnd { get; set; }
    public double? LunchBreak { get; set; }
    public string Note { get; set; }
}

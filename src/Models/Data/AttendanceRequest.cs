/*
 * Extends the Attendance entity with a list of its AttendanceItem entities.
 */
using ALSAVAN.Ocr.Api.Entities;
namespace ALSAVAN.Ocr.Api.Models.Data;
public class AttendanceRequest : Attendance
{
    public List<AttendanceItem> attendanceItems { get; set; }
}

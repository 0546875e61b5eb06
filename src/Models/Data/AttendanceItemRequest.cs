/*
 * Carries one FieldName/FieldValue pair linked to an attendance record through AttendanceId.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class AttendanceItemRequest
{
    public int Id { get; set; }
    public int AttendanceId { get; set; }
    public string FieldName { get; set; }
    public string FieldValue { get; set; }
}

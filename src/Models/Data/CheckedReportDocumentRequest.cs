/*
 * Optional user, start and end date, check number and Type filters for a checked-document report.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class CheckedReportDocumentRequest
{
    public long? UserId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? CheckNumber { get; set; }
    public byte? Type { get; set; }
}

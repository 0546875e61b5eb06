/*
 * Labor report filter: optional user and type, plus a date range.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class GetLaborReport
{
    public long? UserId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public byte? Type { get; set; }
}

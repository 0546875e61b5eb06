/*
 * Optional user, start and end date and Type filters; each is nullable.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DocumentCheckedResultRequest
{
    public long? UserId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public byte? Type { get; set; }
}

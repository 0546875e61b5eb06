/*
 * Filter for an average-production query: optional user and type, a date range, and a sort or cut
 * choice in OrderType.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class GetAverageProdution
{
    public long? UserId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public byte? Type { get; set; }
    /// <summary>"1" unsorted, "2"/"3" top 5/10, "4"/"5" bottom 5/10.</summary>
    public string OrderType { get; set; }
}

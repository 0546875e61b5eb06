/*
 * Pairs an integer Id with a nullable IsCheck flag that starts as false.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;
public class ArchiveCheck
{
    public bool? IsCheck { get; set; } = false;
    public int Id { get; set; }
}

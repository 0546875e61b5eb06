/*
 * Optional archive, template, sort, type and paging inputs for a document check query; every
 * member is nullable, so any may be omitted.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class CheckDocumentRequest
{
    public int? ArchiveId { get; set; }
    public int? SampleConfigDocumentId { get; set; }
    public string? SortBy { get; set; }
    public int? Page { get; set; }
    public byte? Type { get; set; }
    public int? Page_Size { get; set; }
}

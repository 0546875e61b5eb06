using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

/// <summary>
/// A statement export of one document (ObjectId): the workbook in the bucket that the export
/// service fills from the recognition result.
/// </summary>
public class LogExportDocumentExcel : AbstractEntity
{
    public int ObjectId { get; set; }
    public string? BucketS3 { get; set; }
    public string? FilePath { get; set; }
    public int? ExportExcelTypeId { get; set; }
    public string? SheetName { get; set; }
    public DateTime? EndTime { get; set; }
}

using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers.Interfaces;

/// <summary>
/// Interface cho DevExpress Report Helper
/// </summary>
public interface IDevExpressReportHelper
{
    /// <summary>
    /// Tạo PDF từ Template bằng DevExpress
    /// </summary>
    Task<byte[]> GeneratePdfFromTemplateAsync(
        string fileName,
        List<Dictionary<string, string>> objects,
        int duplicateCount,
        bool uppercase = false,
        int columns = 1);

    /// <summary>
    /// Tạo PDF từ danh sách StorageUnitNames (MRP format) bằng DevExpress
    /// </summary>
    Task<byte[]> GeneratePdfFromStringsAsync(
        string fileName,
        List<string> storageUnitNames);

    /// <summary>
    /// Export Report sang DOCX
    /// </summary>
    byte[] ExportToDocx(byte[] reportData);

    /// <summary>
    /// Export Report sang PDF
    /// </summary>
    byte[] ExportToPdf(byte[] reportData);
}

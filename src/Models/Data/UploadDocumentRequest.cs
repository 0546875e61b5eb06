/*
 * Carries an Id, an Order position and an optional FunctionType string.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class UploadDocumentRequest
{
    public int Id { get; set; }
    public int Order { get; set; }

    public string? FunctionType { get; set; }
}

/*
 * Shared box attributes (category name, number, term, fond name, storage unit number) paired with
 * a list of DocumentBox Guid ids; strings start empty and the list starts empty.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DocumentBoxRequest
{
    public string NameDocumentCategory { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string Term { get; set; } = string.Empty;
    public string ArchivalFondName { get; set; } = string.Empty;
    public string StorageUnitNumber { get; set; } = string.Empty;
    public List<Guid> DocumentBoxIds { get; set; } = new();
}

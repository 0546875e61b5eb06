/*
 * Holds the same three nullable JSON columns as Document, tied to an int DocumentId.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class DocumentHistory : AbstractEntity
{
    public int DocumentId { get; set; }
    public string? JsonContent { get; set; }

    public string? JsonGeneralData { get; set; }

    public string? JsonOlData { get; set; }
}

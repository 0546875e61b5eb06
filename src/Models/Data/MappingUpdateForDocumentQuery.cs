namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>The general data of a document as the mapping service maps it from the OCR result.</summary>
public class MappingUpdateForDocumentQuery : List<GeneralData>
{
}

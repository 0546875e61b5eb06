/*
 * Extends Document with a nested Documents list and a nullable IsCheck1 flag.
 */
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Models.Data;
public class DocumentRequest : Document
{
    public List<Document>? Documents { get; set; }
    public bool? IsCheck1 { get; set; }
}

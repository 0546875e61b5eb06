/*
 * Search request and response shapes: SearchQuery carries the text query, an optional date range,
 * an extension and a template filter, plus paging. SearchResponse returns the total hit count,
 * page, size and a list of DocumentResult entries, each pairing a DocumentElasticsearch with
 * highlighted title and content fragments.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class SearchQuery
{
    public string Query { get; set; }
    public DateTime? DateStart { get; set; }
    public DateTime? DateEnd { get; set; }
    public string? Extension { get; set; }
    public long? SampleConfigDocumentId { get; set; }
    /// <summary>
    /// Without explicit paging a query asks for page 1 with 10 results.
    /// </summary>
    public int Page { get; set; } = 1;
    public int Size { get; set; } = 10;
}

public class SearchResponse
{
    public long                      Total     { get; set; }
    public int                       Page      { get; set; }
    public int                       Size      { get; set; }
    public List<DocumentResult> Documents { get; set; } = new();
}
public class DocumentResult
{
    public DocumentElasticsearch Document { get; set; }
    public Highlight             Highlights { get; set; }   = new();
}
public class Highlight
{
    public List<string> Title   { get; set; } = new();
    public List<string> Content { get; set; } = new();
}
/// <summary>
/// Lower-case fields, including the snake_case content_value; unlike DocumentElasticsearch it has
/// no customer id.
/// </summary>
public class document
{
    public long id { get; set; }
    public string title { get; set; }
    public string content { get; set; }
    public string content_value { get; set; }
}

/*
 * Flat document shape with id, title, two content strings and customer id; DocumentResult wraps it
 * in search results.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DocumentElasticsearch
{
    public long Id { get; set; }
    public string Title { get; set; }
    public string ContentValue { get; set; }
    public string Content { get; set; }
    public int CustomerId { get; set; }
}

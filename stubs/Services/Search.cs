// Stand-in for the full-text search server (AppSettings:urlPostElasticsearch and
// urlGetElasticsearch): it keeps the documents that the API posts, keyed by Id, and answers a
// search from them for one customer, in the shape the API reads (document_id, document,
// highlights). It lives in memory and is emptied when the stand-in stops.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Stubs.Services;

public static class Search
{
    /// <summary>A posted document (DocumentElasticsearch of the API).</summary>
    public class IndexedDocument
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string ContentValue { get; set; }
        public string Content { get; set; }
        public int CustomerId { get; set; }
    }

    private static readonly ConcurrentDictionary<long, IndexedDocument> Documents = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/search/index", (IndexedDocument document) =>
        {
            Documents[document.Id] = document;
            return Results.Ok(new { meta = new { error_code = 200, error_message = "Indexed" }, data = new { id = document.Id } });
        });

        // GET ?customer_id=&query=&size= (the query string that IApiClientService.GetSearchAsync builds).
        app.MapGet("/api/search/query", (int customer_id, string query, int? size) =>
        {
            var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var hits = Documents.Values
                .Where(d => d.CustomerId == customer_id)
                .Select(d => new
                {
                    Document = d,
                    Title = Fragments(d.Title, terms),
                    Content = Fragments(d.Content, terms),
                    ContentValue = Fragments(d.ContentValue, terms),
                })
                .Select(h => new { Hit = h, Score = h.Title.Count + h.Content.Count + h.ContentValue.Count })
                .Where(h => h.Score > 0)
                .OrderByDescending(h => h.Score).ThenBy(h => h.Hit.Document.Id)
                .Take(size is > 0 ? size.Value : 10)
                .Select(h => new
                {
                    document_id = h.Hit.Document.Id,
                    document = new
                    {
                        id = h.Hit.Document.Id,
                        title = h.Hit.Document.Title,
                        content = h.Hit.Document.Content,
                        content_value = h.Hit.Document.ContentValue,
                    },
                    highlights = new { title = h.Hit.Title, content = h.Hit.Content, content_value = h.Hit.ContentValue },
                });
            return Results.Ok(hits);
        });
    }

    /// <summary>The pieces of text around each term found (case-insensitive), the term in &lt;em&gt;.</summary>
    private static List<string> Fragments(string text, string[] terms)
    {
        var fragments = new List<string>();
        if (string.IsNullOrEmpty(text)) return fragments;
        foreach (var term in terms)
        {
            foreach (Match match in Regex.Matches(text, Regex.Escape(term), RegexOptions.IgnoreCase))
            {
                int start = Math.Max(0, match.Index - 40), end = Math.Min(text.Length, match.Index + match.Length + 40);
                fragments.Add(text[start..match.Index] + "<em>" + match.Value + "</em>" + text[(match.Index + match.Length)..end]);
            }
        }
        return fragments;
    }
}

// Stand-in for the mapping service that the OCR callback asks (AppSettings:UrlMapping): it maps a
// document's recognition result (result_ocr, List<GeneralData>) against its recognised data
// (result_data, List<Fields>, a tree): each general-data item takes the value of the data field
// with the same Code where that field has one. The answer is the service envelope with the mapped
// list as data, or 404 when there is nothing to map.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Services;

public static class Mapping
{
    public class MappingRequest
    {
        public string s3_path { get; set; }
        public string result_ocr { get; set; }
        public string result_data { get; set; }
        public long template_id { get; set; }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/mapping", (MappingRequest request) =>
        {
            var general = Parse(request.result_ocr);
            if (general.Count == 0)
                return Results.Ok(new { meta = new { error_code = 404, error_message = "Nothing to map" } });

            var values = new Dictionary<string, string>();
            void Collect(JsonArray fields)
            {
                foreach (var field in fields.OfType<JsonObject>())
                {
                    var code = field["Code"]?.ToString();
                    var value = field["Value"]?.ToString();
                    if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(value)) values.TryAdd(code, value);
                    if (field["Children"] is JsonArray children) Collect(children);
                }
            }
            Collect(Parse(request.result_data));

            foreach (var item in general.OfType<JsonObject>())
                if (item["Code"]?.ToString() is { } code && values.TryGetValue(code, out var value))
                    item["Value"] = value;
            return Results.Ok(new { meta = new { error_code = 200, error_message = "Mapped" }, data = general });
        });
    }

    private static JsonArray Parse(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? new JsonArray() : JsonNode.Parse(json) as JsonArray ?? new JsonArray();
        }
        catch (JsonException)
        {
            return new JsonArray();
        }
    }
}

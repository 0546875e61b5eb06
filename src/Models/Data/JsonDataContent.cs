
/*
 * Shapes for a JSON document payload with snake_case names: document type, template, customer,
 * page count, an optional confidence score and the extracted fields. JsonDataContent holds a flat
 * list of Fields, while JsonDataContentCl carries the same header with a list of field lists. Each
 * Fields entry may nest Children, forming a tree.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class JsonDataContent
{
    public string document_type { get; set; }
    public int template_id { get; set; }
    public int customer_id { get; set; }
    public int pages_number { get; set; }
    public decimal? confidence_score { get; set; }
    public List<Fields> fields { get; set; }
}

public class JsonDataContentCl
{
    public string document_type { get; set; }
    public int template_id { get; set; }
    public int customer_id { get; set; }
    public int pages_number { get; set; }
    public decimal? confidence_score { get; set; }
    /// <summary>
    /// Outer list groups fields; for example fields[1][0] is the first field of the second group.
    /// </summary>
    public List<List<Fields>> fields { get; set; }
}

public class Fields
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Value { get; set; }
    public List<Fields>? Children { get; set; }
    public int? Order { get; set; }
    public bool? Required { get; set; }
    public int? Type { get; set; }
    public string? Note { get; set; }
    public decimal? Percent { get; set; }
}

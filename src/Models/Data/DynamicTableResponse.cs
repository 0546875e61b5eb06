/*
 * Describes a table whose shape is set at runtime. Columns carries per-field display and export
 * flags, and each Rows entry maps field names to arbitrary values.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DynamicTableResponse
{
    public List<ColumnDefinition> Columns { get; set; }
    public List<Dictionary<string, object>> Rows { get; set; }
}

public class ColumnDefinition
{
    public string Field { get; set; }
    public string Header { get; set; }
    public bool Sortable { get; set; }
    public bool Filterable { get; set; }
    public bool IsHide { get; set; }
    public bool IsExport { get; set; }
    public bool IsChange { get; set; }
}

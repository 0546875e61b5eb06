/*
 * Builds a Markdown table from a list of JSON strings. Each string is parsed into one row that
 * maps field names to text, read either from an array of Name/Value items or from a plain object
 * searched recursively. Rows that fail or match nothing are dropped, and the rest are rendered
 * with the requested fields as columns, in the given order. Numbers and booleans are turned into
 * text, and cell text has pipes and line breaks neutralised. Empty input, or no surviving rows,
 * gives string.Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers;

public static class MarkdownTableHelper
{
    /// <summary>
    /// Produces one table row per usable JSON string, in input order, under a single header line.
    /// </summary>
    public static string GenerateMarkdownTableFromJsonContent(
        List<string> jsonContents,
        List<string> fields)
    {
        if (jsonContents == null || !jsonContents.Any() ||
            fields == null || !fields.Any())
            return string.Empty;

        var allRows = new List<Dictionary<string, string>>();

        foreach (var jsonContent in jsonContents)
        {
            // Null or empty strings add no row, so the table can have fewer rows than jsonContents
            // has items.
            if (string.IsNullOrEmpty(jsonContent))
                continue;

            try
            {
                // ExtractFieldsFromJson catches its own parse errors and returns null, so this
                // null check is what drops invalid JSON.
                var rowData = ExtractFieldsFromJson(jsonContent, fields);
                // An empty dictionary is dropped as well. With the array shape this happens when
                // no item's Name matches any field. With the object shape every field is always
                // set, even if only to "", so such a row is never empty.
                if (rowData != null && rowData.Any())
                {
                    allRows.Add(rowData);
                }
            }
            catch
            {
                // Bỏ qua JSON không hợp lệ
                continue;
            }
        }

        if (!allRows.Any())
            return string.Empty;

        return GenerateMarkdownTableFromObjects(allRows, fields);
    }
    private static Dictionary<string, string> ExtractFieldsFromJson(
        string jsonContent,
        List<string> fields)
    {
        try
        {
            // The using declaration disposes the document on return. Every value has already been
            // copied into a string by then.
            using var doc = System.Text.Json.JsonDocument.Parse(jsonContent);
            var root = doc.RootElement;

            var result = new Dictionary<string, string>();

            // Check nếu root là array (structure hiện tại của dữ liệu)
            if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // The array shape fills only the fields whose Name is found. The object branch
                // below sets every field, using "" when a field is missing.
                ExtractFromArrayStructure(root, fields, result);
            }
            else
            {
                // Fallback: structure object trực tiếp
                foreach (var field in fields)
                {
                    // If the root is a string or number, TryGetProperty throws. The catch below
                    // then returns null, and the caller skips that row.
                    var value = ExtractFieldValue(root, field);
                    result[field] = value;
                }
            }

            return result;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Extract dữ liệu từ structure: [{"Code":"123","Name":"Số hiệu","Value":"124/QĐ-ABC","Type":"string"},...]
    /// </summary>
    private static void ExtractFromArrayStructure(
        System.Text.Json.JsonElement root,
        List<string> fields,
        Dictionary<string, string> result)
    {
        // Duyệt qua từng item trong array
        foreach (var item in root.EnumerateArray())
        {
            // Numbers, strings or nested arrays sitting directly in the array are ignored.
            if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var name = GetStringValueSafely(item, "Name");
                var value = GetStringValueSafely(item, "Value");

                // Tìm field tương ứng (không phân biệt hoa thường)
                foreach (var field in fields)
                {
                    // Matching ignores case, but the key stored is the caller's spelling: Name
                    // "value" fills field "Value". A later item with the same Name overwrites an
                    // earlier one. Because of the break, each item fills at most one field.
                    if (name.Equals(field, StringComparison.OrdinalIgnoreCase))
                    {
                        result[field] = value;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lấy giá trị string an toàn từ JsonElement
    /// </summary>
    private static string GetStringValueSafely(
        System.Text.Json.JsonElement element,
        string propertyName)
    {
        try
        {
            // An item with no such property yields "" instead of an exception.
            if (element.TryGetProperty(propertyName, out var prop))
            {
                return GetStringValue(prop);
            }
            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Extract giá trị từ fallback structure (đề phòng sau này đổi structure)
    /// </summary>
    private static string ExtractFieldValue(
        System.Text.Json.JsonElement root,
        string fieldName)
    {
        // Unlike the array shape, this lookup is case-sensitive. A direct hit is returned even
        // when it is "", and nothing deeper is searched.
        if (root.TryGetProperty(fieldName, out var property))
        {
            return GetStringValue(property);
        }
        else
        {
            // Searches depth-first in property order, through nested objects and objects inside
            // arrays; the first non-empty value wins. Example: {"a":{"X":""},"b":{"X":"5"}} with
            // field X returns "5", because the empty result from "a" is passed over.
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    var nestedValue = ExtractFieldValue(prop.Value, fieldName);
                    if (!string.IsNullOrEmpty(nestedValue))
                        return nestedValue;
                }
                else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in prop.Value.EnumerateArray())
                    {
                        if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var nestedValue = ExtractFieldValue(item, fieldName);
                            if (!string.IsNullOrEmpty(nestedValue))
                                return nestedValue;
                        }
                    }
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Lấy string value an toàn từ JsonElement
    /// </summary>
    private static string GetStringValue(System.Text.Json.JsonElement element)
    {
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.String:
                return element.GetString() ?? string.Empty;
            case System.Text.Json.JsonValueKind.Number:
                // The number is formatted with the current culture, so 1.5 can appear as "1,5". A
                // number outside decimal's range makes GetDecimal throw, and the whole row is then
                // discarded by the catch in ExtractFieldsFromJson.
                return element.GetDecimal().ToString();
            case System.Text.Json.JsonValueKind.True:
                return "Có";
            case System.Text.Json.JsonValueKind.False:
                return "Không";
            case System.Text.Json.JsonValueKind.Null:
                return string.Empty;
            default:
                // Objects and arrays come back as their raw JSON text.
                return element.ToString();
        }
    }

    private static string GenerateMarkdownTableFromObjects(
        List<Dictionary<string, string>> objects,
        List<string> fields)
    {
        var sb = new System.Text.StringBuilder();

        // Header
        sb.AppendLine($"| {string.Join(" | ", fields)} |");

        // Data rows
        foreach (var obj in objects)
        {
            // A field missing from a row becomes an empty cell, so every row has as many cells as
            // the header.
            var row = fields.Select(field =>
                EscapeMarkdown(obj.GetValueOrDefault(field, string.Empty))).ToList();
            sb.AppendLine($"| {string.Join(" | ", row)} |");
        }

        // Removes the newline left by the last AppendLine.
        var result = sb.ToString().TrimEnd();
        return result;
    }

    private static string EscapeMarkdown(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // A pipe becomes \| so it no longer splits the cell. CR and LF each become a space,
        // because a table row must stay on one line: "a|b\r\nc" turns into "a\|b  c".
        return text.Replace("|", "\\|")
                  .Replace("\n", " ")
                  .Replace("\r", " ")
                  .Trim();
    }
}

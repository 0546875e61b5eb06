using System;
using System.Collections.Generic;
using System.Linq;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers;

/// <summary>
/// Helpers that treat an archive file name as a sequence of tokens named Ma followed by digits,
/// written in braces, with literal separators between them.
/// </summary>
public static class FileNameStructureHelper
{
    /// <summary>
    /// Trích xuất tất cả các token (Ma1, Ma2, Ma3...) từ chuỗi cấu trúc tên file.
    /// Ví dụ: "{Ma1}.{Ma2}" => ["Ma1", "Ma2"]
    /// </summary>
    public static List<string> ExtractTokens(string pattern)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(pattern)) return tokens;

        // Only tokens of the form Ma plus digits count; braces around any other text are left
        // alone, and a repeated token is returned once for each time it appears.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(pattern, @"\{(Ma\d+)\}"))
        {
            tokens.Add(m.Groups[1].Value);
        }
        return tokens;
    }

    /// <summary>
    /// Trích xuất thứ tự token ghi chapter theo Note.
    /// VD: "{Ma1} - {Ma2} - {Ma3}" => [(true,"Ma1"), (false," - "), (true,"Ma2"), ...]
    /// </summary>
    public static List<(bool isToken, string value)> ExtractTokenOrder(string note)
    {
        var result = new List<(bool, string)>();
        if (string.IsNullOrEmpty(note)) return result;

        int pos = 0;
        while (pos < note.Length)
        {
            // Unlike ExtractTokens, any text in braces counts as a token here, not only the Ma
            // tokens.
            if (note[pos] == '{')
            {
                int end = note.IndexOf('}', pos + 1);
                // An opening brace with no closing brace after it stops the scan, so the unmatched
                // brace and everything after it is left out of the result.
                if (end > pos)
                {
                    string token = note.Substring(pos + 1, end - pos - 1);
                    result.Add((true, token));
                    pos = end + 1;
                }
                else
                {
                    break;
                }
            }
            else
            {
                int start = pos;
                while (pos < note.Length && note[pos] != '{') pos++;
                result.Add((false, note.Substring(start, pos - start)));
            }
        }
        return result;
    }

    /// <summary>
    /// Tạo tên file từ cấu trúc và giá trị token.
    /// Ví dụ: structure = "{Ma1}.{Ma2}", tokenValues = { "Ma1": "ABC", "Ma2": "27-27-1" } => "ABC.27-27-1"
    /// </summary>
    public static string GenerateFileName(string structure, Dictionary<string, string> tokenValues)
    {
        // Returns an empty string rather than the raw structure when no values are given, so
        // callers never get unreplaced placeholders from an empty dictionary.
        if (string.IsNullOrWhiteSpace(structure) || tokenValues == null || tokenValues.Count == 0)
            return string.Empty;

        string fileName = structure;
        foreach (var kv in tokenValues)
        {
            string ph = "{" + kv.Key + "}";
            // Every occurrence of each placeholder is replaced; placeholders with no key in the
            // dictionary stay in the result as literal text.
            fileName = fileName.Replace(ph, kv.Value);
        }
        return fileName;
    }

    /// <summary>
    /// Tạo từ điển token default từ structure
    /// </summary>
    public static Dictionary<string, string> CreateDefaultTokenValues(string structure)
    {
        var tokenValues = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(structure)) return tokenValues;

        var tokens = ExtractTokens(structure);
        foreach (var token in tokens)
        {
            // Each token maps to its own name, so GenerateFileName on the default values gives
            // back the structure with the braces removed, e.g. "{Ma1}.{Ma2}" becomes "Ma1.Ma2".
            tokenValues[token] = token ?? "";
        }
        return tokenValues;
    }

    /// <summary>
    /// Tách tên file thực tế thành các giá trị token Ma1, Ma2, Ma3...
    /// Sử dụng cấu trúc tên file mẫu để xác định cách tách
    /// Nếu cấu trúc rỗng, sử dụng logic mặc định tách theo dấu '.' và '-'
    /// Ví dụ (cấu trúc rỗng): "ABC.27-27-1-2012-IPH-002" => Ma1="ABC", Ma2="27", Ma3="27", Ma4="1", Ma5="2012", Ma6="IPH"
    /// Ví dụ (có cấu trúc): "ABC.27-27-1-2012-IPH-002" với cấu trúc "{Ma1}.{Ma2}-{Ma3}-{Ma4}-{Ma5}-{Ma6}-{Ma7}" =>
    ///   Ma1="ABC", Ma2="27", Ma3="27", Ma4="1", Ma5="2012", Ma6="IPH", Ma7="002"
    /// </summary>
    public static Dictionary<string, string> MapFileNameValues(string fileNameStructure, string actualFileName)
    {
        var result = new Dictionary<string, string>();

        // Lấy tên file không có extension
        if (string.IsNullOrWhiteSpace(actualFileName))
        {
            return result;
        }

        // The extension is removed before matching, so "ABC.27-27-1.pdf" is matched as
        // "ABC.27-27-1". A last dot part that holds a dash is kept as part of the name.
        string actualName = System.IO.Path.GetFileName(actualFileName);
        string fileNameWithoutExt = System.IO.Path.GetExtension(actualName).Contains('-')
            ? actualName
            : System.IO.Path.GetFileNameWithoutExtension(actualName);
        if (string.IsNullOrWhiteSpace(fileNameWithoutExt))
        {
            return result;
        }

        // Nếu có cấu trúc tên file, sử dụng logic phức tạp hơn
        if (!string.IsNullOrWhiteSpace(fileNameStructure))
        {
            // Phân tích cấu trúc để biết các token có dạng {Ma1}, {Ma2}, v.v.
            var tokenPattern = new System.Text.RegularExpressions.Regex(@"\{(Ma\d+)\}");
            var matches = tokenPattern.Matches(fileNameStructure);

            var tokenNames = matches.Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Value)
                .ToList();

            // Tách cấu trúc thành các phần theo dấu phân cách
            // Từ cấu trúc như "{Ma1}.{Ma2}-{Ma3}-...", chúng ta cần:
            // - Ma1 = "ABC" (từ fileName)
            // - Ma2 = "27" (đến dấu "-" lần 1)
            // - Ma3 = "27" (từ dấu "-" lần 1 đến dấu "-" lần 2)
            // - v.v.
            // Ta dựa vào từng token và tách dữ liệu vào

            // Nếu có regex match pattern, làm mà cấp theo pattern
            var regexPattern = System.Text.RegularExpressions.Regex.Escape(fileNameStructure);
            foreach (var tokenName in tokenNames)
            {
                // The escaped structure is searched for the escaped placeholder, so the
                // replacement only lines up when both escape the same way. Each token captures a
                // run that holds none of the separators dot, dash, slash or backslash, which means
                // a value can never contain a separator.
                regexPattern = regexPattern.Replace(
                    System.Text.RegularExpressions.Regex.Escape("{" + tokenName + "}"),
                    @"(?<" + tokenName + @">[^\\\\./-]+)");
            }

            // The anchors force the whole name to match; a name with more or fewer segments than
            // the structure drops to the default split below.
            var actualRegex = new System.Text.RegularExpressions.Regex("^" + regexPattern + "$");
            var match = actualRegex.Match(fileNameWithoutExt);

            if (match.Success)
            {
                foreach (var tokenName in tokenNames)
                {
                    result[tokenName] = match.Groups[tokenName].Value;
                }
                return result;
            }
        }

        // Nếu không có cấu trúc file hoặc không match, sử dụng logic mặc định
        // Phân tách theo dấu '.'
        var parts = fileNameWithoutExt.Split('.', 2);
        string ma1 = parts.Length > 0 ? parts[0] : string.Empty;
        string remainder = parts.Length > 1 ? parts[1] : string.Empty;

        // Phân tách remainder theo dấu '-'
        var segmentParts = string.IsNullOrEmpty(remainder)
            ? Array.Empty<string>()
            : remainder.Split('-');

        // Gán giá trị
        result["Ma1"] = ma1;
        // remainder tách theo '-' thành Ma2, Ma3, Ma4, Ma5, Ma6 (tối đa 5 phần)
        // Tách string.Empty.Split('-') ra ""
        if (segmentParts.Length > 0) result["Ma2"] = segmentParts[0];
        // The default split fills at most Ma2 to Ma6; any dash segments after the fifth are
        // discarded, so in "ABC.27-27-1-2012-IPH-002" the final "002" is lost.
        if (segmentParts.Length > 1) result["Ma3"] = segmentParts[1];
        if (segmentParts.Length > 2) result["Ma4"] = segmentParts[2];
        if (segmentParts.Length > 3) result["Ma5"] = segmentParts[3];
        if (segmentParts.Length > 4) result["Ma6"] = segmentParts[4];

        return result;
    }
}

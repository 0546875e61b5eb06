/*
 * Static helpers that split file and folder names into numbered parts keyed Ma1, Ma2, and so on,
 * pull out the last digit run, and rebuild names from {MaN} patterns. The dictionaries built by
 * the parse methods feed GenerateFromPattern.
 */
using System.Text.RegularExpressions;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers
{
    public static class FileNameHelper
    {
        /// <summary>
        /// Example: "scan_12_003.pdf" gives "003", which parses to 3. A name with no digits, or a
        /// last run too large for int, gives null.
        /// </summary>
        public static int? ExtractLastNumberFromFileName(string? fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var matches = Regex.Matches(fileName, @"\d+");
            if (matches.Count == 0) return null;
            var lastMatch = matches[matches.Count - 1];
            return int.TryParse(lastMatch.Value, out int result) ? result : null;
        }

        public static Dictionary<string, string> ParseFolderName(string folderName)
        {
            try
            {
                // Splits on '.' or '-' and keeps empty pieces, so "A..B" gives Ma1 "A", Ma2 "" and
                // Ma3 "B". A null name throws inside the try and yields an empty dictionary.
                string[] parts = Regex.Split(folderName, @"[.-]");
                var groups = new Dictionary<string, string>();
                for (int i = 0; i < parts.Length; i++)
                {
                    groups.Add($"Ma{i + 1}", parts[i]);
                }
                return groups;
            }
            catch (Exception)
            {
                return new();
            }
        }

        /// <summary>
        /// Only the last dot splits off the extension. Example: "x/AB-12.v.pdf" gives Ma1 "AB", Ma2
        /// "12", Ma3 "v" and Extension "pdf". A leading or trailing dot leaves the name whole, with
        /// Extension set to "".
        /// </summary>
        public static Dictionary<string, string> ParseFileName(string filePath)
        {
            // Keys are matched without regard to case, unlike the dictionary from ParseFolderName.
            var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(filePath)) return groups;
            
            var fileName = Path.GetFileName(filePath);
            var baseName = fileName;
            var extension = "";

            int dotIndex = fileName.LastIndexOf('.');
            if (dotIndex > 0 && dotIndex < fileName.Length - 1)
            {
                baseName = fileName.Substring(0, dotIndex);
                extension = fileName.Substring(dotIndex + 1);
            }

            var parts = baseName.Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                groups[$"Ma{i + 1}"] = parts[i];
            }
            groups["Extension"] = extension;
            return groups;
        }

        public static string GenerateFromPattern(Dictionary<string, string> values, string pattern)
        {
            // Only tokens shaped exactly like {Ma<digits>} are replaced. Example: "{Ma2}_{Ma1}"
            // with Ma1 "A" and Ma2 "B" gives "B_A", and an unknown key such as Ma9 becomes
            // "[Ma9?]".
            return Regex.Replace(pattern, @"\{(Ma\d+)\}", match =>
            {
                string key = match.Groups[1].Value;
                return values.ContainsKey(key) ? values[key] : $"[{key}?]";
            });
        }
    }
}

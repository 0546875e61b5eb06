/*
 * Title-cases text under the current culture and returns null or empty input unchanged.
 */
using System.Globalization;

namespace ALSAVAN.Shared.Common.Helper.Extentions;

public static class StringExtensions
{
    /// <summary>"NGUYEN van a" → "Nguyen Van A".</summary>
    public static string ToTitleCase(this string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        // Lowering the text first matters because TextInfo.ToTitleCase leaves words written
        // entirely in capitals as they are.
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower());
    }
}

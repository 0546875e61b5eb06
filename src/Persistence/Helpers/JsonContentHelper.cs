using System;
using System.Collections.Generic;
using System.Linq;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers;

/// <summary>
/// Reads field values out of JSON arrays of GeneralData items.
/// </summary>
public static class JsonContentHelper
{
    /// <summary>
    /// Lấy giá trị Value từ JsonContent dựa trên Code từ MappedJsonContent
    /// </summary>
    /// <param name="currentJsonContent">JSON content cần lấy giá trị</param>
    /// <param name="mappedJsonContent">JSON content chứa mapping</param>
    /// <param name="code">Mã field cần tìm</param>
    /// <returns>Giá trị Value tương ứng với Code, hoặc string.Empty nếu không tìm thấy</returns>
    public static string GetMatchingValueFromJsonContent(string currentJsonContent, string mappedJsonContent, string code)
    {
        // Any missing input gives an empty string. Note that currentJsonContent is parsed and
        // checked for null but never read for the result.
        if (string.IsNullOrEmpty(currentJsonContent) || string.IsNullOrEmpty(mappedJsonContent) || string.IsNullOrEmpty(code))
            return string.Empty;

        try
        {
            // Parse với Newtonsoft.Json vì dữ liệu là List<GeneralData>
            var jsonItems = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Models.Data.GeneralData>>(currentJsonContent);
            var mappedItems = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Models.Data.GeneralData>>(mappedJsonContent);

            if (jsonItems == null || mappedItems == null)
                return string.Empty;

            // Tìm item trong MappedJsonContent theo Code
            var matchingMappedItem = mappedItems.FirstOrDefault(x => x.Code == code);
            if (matchingMappedItem == null)
                return string.Empty;

            // Giá trị này sẽ được dùng để update vào CurrentJsonContent, nên lấy trực tiếp Value từ mapped item
            return matchingMappedItem.Value ?? string.Empty;
        }
        catch (Exception)
        {
            // Malformed JSON gives an empty string, the same result as a code that is not found,
            // so callers cannot tell the two apart.
            return string.Empty;
        }
    }
}

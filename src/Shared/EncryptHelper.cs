using System.Text;
using Newtonsoft.Json;

namespace ALSAVAN.Shared.Common.Helpers;

public static class EncryptHelper
{
    /// <summary>
    /// Reads an object that a service sent encoded: base64 of its UTF-8 JSON.
    /// </summary>
    public static T DecryptObject<T>(object data)
    {
        var text = data?.ToString();
        if (string.IsNullOrEmpty(text))
            return default;
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
    }
}

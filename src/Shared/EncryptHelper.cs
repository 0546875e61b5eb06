using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALSAVAN.Shared.Common.Helpers;

public static class EncryptHelper
{
    /// <summary>
    /// Reads the data of another service's reply as T. No cipher is known to this program: the
    /// services it calls send the data as plain JSON, either as a JSON value or as JSON text.
    /// </summary>
    public static T DecryptObject<T>(object data)
    {
        if (data == null)
            return default;
        return data is string text ? JsonConvert.DeserializeObject<T>(text) : JToken.FromObject(data).ToObject<T>();
    }
}

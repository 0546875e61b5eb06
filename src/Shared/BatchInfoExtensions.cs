using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALSAVAN.Shared.Common.Extensions;

/// <summary>A document's BatchInfo: the JSON state of the batch it was sent for recognition in.</summary>
public static class BatchInfoExtensions
{
    public static string MarkAsDone(this string batchInfo, string message) => batchInfo.ToJson(true, message);

    /// <summary>Writes is_done and message into the batch state, keeping its other values.</summary>
    public static string ToJson(this string batchInfo, bool? isDone, string message)
    {
        JObject state;
        try
        {
            state = JObject.Parse(batchInfo);
        }
        catch (JsonReaderException)
        {
            state = new JObject { ["batch"] = batchInfo };
        }
        state["is_done"] = isDone;
        state["message"] = message;
        return state.ToString(Formatting.None);
    }
}

using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>
/// Wrapper for the recognition service reply: status meta plus a payload.
/// </summary>
public class ResponseApi
{
    public Meta? meta { get; set; }
    public Data? data { get; set; }
}

/// <summary>
/// created_at is kept as the raw string the service sends.
/// </summary>
public class Data
{
    public string? path { get; set; }
    public string? raw_text { get; set; }
    public string? creator { get; set; }
    public string? created_at { get; set; }
    public int? type_document { get; set; }
    public JsonDataContent? json { get; set; }
}

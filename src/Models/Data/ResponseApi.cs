/*
 * One class covers two payload shapes: a meta and data envelope, and the flat status fields of a
 * callback. Any JSON key that is absent leaves its property null.
 */
using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class ResponseApi
{
    public Meta? meta { get; set; }
    public Data? data { get; set; }
    // What the recognition service posts back to the webhook.
    public string? s3_path { get; set; }
    public string? status { get; set; }
    public string? processing_time { get; set; }
    public string? ocr_result_path { get; set; }
    public string? data_result_path { get; set; }
    /// <summary>
    /// Nullable, so a missing is_done stays distinct from false.
    /// </summary>
    public bool? is_done { get; set; }
    public string? message { get; set; }
}

public class Data
{
    public string? path { get; set; }
    public string? raw_text { get; set; }
    public string? creator { get; set; }
    public string? created_at { get; set; }
    public int? type_document { get; set; }
    /// <summary>
    /// Holds the structured result content alongside the raw_text and path of the same result.
    /// </summary>
    public JsonDataContent? json { get; set; }
}

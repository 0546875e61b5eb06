/*
 * An envelope like ResponseApi, except that DataCl adds request_id and types its json as
 * JsonDataContentCl.
 */
using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class ResponseApiCl
{
    public Meta? meta { get; set; }
    public DataCl? data { get; set; }
}

public class DataCl
{
    public string? path { get; set; }

    public string? request_id { get; set; }
    public JsonDataContentCl? json { get; set; }
}

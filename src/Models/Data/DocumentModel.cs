/*
 * Holds a storage path, customer and template ids, a callback URL, and optional credentials and
 * endpoint, all under snake_case names.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DocumentModel
{
    public string? s3_path { get; set; }
    public int customer_id { get; set; }
    public int config_template_id { get; set; }
    public string? callback_url { get; set; }

    public string? access_key { get; set; }
    public string? secret_key { get; set; }
    public string? endpoint { get; set; }
}

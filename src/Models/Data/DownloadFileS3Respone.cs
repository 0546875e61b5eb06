/*
 * Carries a downloaded object's bytes, content type and file name together.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DownloadFileS3Respone
{
    public byte[] Bytes { get; set; }
    public string ContentType { get; set; }
    public string FileName { get; set; }
}

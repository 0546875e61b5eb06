namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>Bucket, keys and endpoint of one S3 storage, from the caller's claims.</summary>
public class S3Config
{
    public string BucketName { get; set; }
    public string AccessKey { get; set; }
    public string SecretKey { get; set; }
    public string EndPoint { get; set; }
}

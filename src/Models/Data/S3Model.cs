/*
 * RequestS3 names a file, bucket, path and optional Type byte; S3Model has no members.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class S3Model
{
}

public class RequestS3
{
    public string? FileName { get; set; }
    public string? BucketName { get; set; }
    public string? Path { get; set; }
    public byte? Type { get; set; }
}

namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>One entry of a bucket listing: a file, or a folder drawn from the keys under a prefix.</summary>
public class AWS3Data
{
    public string Name { get; set; }
    /// <summary>"file" or "folder".</summary>
    public string Type { get; set; }
    public long Size { get; set; }
    public string Tag { get; set; }
    public string Path { get; set; }
    public string Extension { get; set; }
    public string BucketName { get; set; }
    public DateTime LastModified { get; set; }
}

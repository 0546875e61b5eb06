namespace ALSAVAN.Shared.Common.Extensions;

public static class StringHelperExtension
{
    /// <summary>
    /// Gives an object address in the s3://bucket/key form: an s3:// address is kept, and a
    /// path-style http(s)://host/bucket/key address is rewritten.
    /// </summary>
    public static string ConvertS3Url(string url)
    {
        if (string.IsNullOrEmpty(url) || url.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
            return url;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return "s3://" + Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        return url;
    }
}

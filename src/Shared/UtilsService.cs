using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace ALSAVAN.Shared.Common.Services;

/// <summary>
/// Calls to the backup service (AppSettings:UrlBackupService) and to the profile-name service
/// (AppSettings:UrlCreateProfileName), and the password hash of folders.
/// </summary>
public static class UtilsService
{
    /// <summary>
    /// Shared by every call. A request still running after 5 minutes ends with
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Responses come back unchecked. A non-success status does not throw.
    /// </summary>
    public static Task<HttpResponseMessage> Backup(IConfiguration configuration, BackupModel model) =>
        Client.PostAsJsonAsync(BackupUrl(configuration, "backup"), model);

    public static Task<HttpResponseMessage> ClearMinio(IConfiguration configuration, ClearMinioModel model) =>
        Client.PostAsJsonAsync(BackupUrl(configuration, "clear-minio"), model);

    public static Task<HttpResponseMessage> ClearPostgresSelective(IConfiguration configuration, ClearPostgresSelectiveModel model) =>
        Client.PostAsJsonAsync(BackupUrl(configuration, "clear-postgres-selective"), model);

    public static Task<HttpResponseMessage> CreateProfileName(IConfiguration configuration, CreateProfileNameModel model) =>
        Client.PostAsJsonAsync(configuration["AppSettings:UrlCreateProfileName"], model);

    /// <summary>
    /// Lowercase hex of the MD5 of the UTF-8 bytes, always 32 characters. Null hashes like "".
    /// Changing encoding or case stops matching stored hashes.
    /// </summary>
    public static string GetMD5Hash(string input)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(input ?? string.Empty));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// "svc/" with "backup" gives "svc/backup". A missing setting gives "/backup", which this
    /// client, having no BaseAddress, rejects with InvalidOperationException.
    /// </summary>
    private static string BackupUrl(IConfiguration configuration, string action) =>
        configuration["AppSettings:UrlBackupService"]?.TrimEnd('/') + "/" + action;
}

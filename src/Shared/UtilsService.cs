using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace ALSAVAN.Shared.Common.Services;

/// <summary>
/// Calls to the backup service (AppSettings:UrlBackupService) and to the profile-name service
/// (AppSettings:UrlCreateProfileName), and the password hashes of folders.
/// </summary>
public static class UtilsService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static Task<HttpResponseMessage> Backup(IConfiguration configuration, BackupModel model) =>
        Client.PostAsJsonAsync(BackupUrl(configuration, "backup"), model);

    public static Task<HttpResponseMessage> ClearMinio(IConfiguration configuration, ClearMinioModel model) =>
        Client.PostAsJsonAsync(BackupUrl(configuration, "clear-minio"), model);

    public static Task<HttpResponseMessage> ClearPostgresSelective(IConfiguration configuration, ClearPostgresSelectiveModel model) =>
        Client.PostAsJsonAsync(BackupUrl(configuration, "clear-postgres-selective"), model);

    public static Task<HttpResponseMessage> CreateProfileName(IConfiguration configuration, CreateProfileNameModel model) =>
        Client.PostAsJsonAsync(configuration["AppSettings:UrlCreateProfileName"], model);

    public static string GetMD5Hash(string input)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(input ?? string.Empty));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>A folder password as it is stored: "{salt}:{hash}", PBKDF2-SHA256, both in base64.</summary>
    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Pbkdf2(password, salt));
    }

    /// <summary>
    /// Whether a password is the one stored by HashPassword; a password stored before as the
    /// unsalted MD5 hex is still checked that way.
    /// </summary>
    public static bool VerifyPassword(string password, string stored)
    {
        var parts = stored?.Split(':');
        if (parts?.Length != 2)
            return stored == GetMD5Hash(password);
        return CryptographicOperations.FixedTimeEquals(Pbkdf2(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }

    private static byte[] Pbkdf2(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string BackupUrl(IConfiguration configuration, string action) =>
        configuration["AppSettings:UrlBackupService"]?.TrimEnd('/') + "/" + action;
}

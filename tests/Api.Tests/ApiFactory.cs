using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Api.Tests;

/// <summary>
/// The API from its own start (Program.cs), on a database of its own that is dropped afterwards,
/// with PostgreSQL, RabbitMQ, the S3 server and stubs/Services as .ci/run starts them.
/// STUBS_URL and S3_URL point elsewhere when those run on other ports.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public static readonly string StubsUrl = Environment.GetEnvironmentVariable("STUBS_URL") ?? "http://127.0.0.1:5090";
    public static readonly string S3Url = Environment.GetEnvironmentVariable("S3_URL") ?? "http://127.0.0.1:9000";
    public const int CompanyId = 7;

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes; the first 12 make a name such as
    /// ocr_test_3f2a9c1b7d4e, one per factory. It holds only lowercase letters, digits and
    /// underscores, so it stands unquoted in the DROP statement.
    /// </summary>
    private readonly string _database = "ocr_test_" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Set only when the host is configured; if it stays null, DisposeAsync drops nothing.
    /// </summary>
    private string _connectionString;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) =>
        {
            // Builds the sources added so far, so the API's own connection string and AppSettings
            // can be read before they are overridden.
            var current = config.Build();
            _connectionString = new NpgsqlConnectionStringBuilder(current.GetConnectionString("DefaultConnection"))
                { Database = _database }.ConnectionString;
            var overrides = new Dictionary<string, string> { ["ConnectionStrings:DefaultConnection"] = _connectionString };
            foreach (var setting in current.GetSection("AppSettings").GetChildren())
                if (setting.Value?.StartsWith("http://127.0.0.1:5090") == true)
                    overrides[setting.Path] = StubsUrl + setting.Value["http://127.0.0.1:5090".Length..];
            // Added after the API's own sources, so these values win over theirs.
            config.AddInMemoryCollection(overrides);
        });
    }

    /// <summary>A client that carries a token from the sign-in stand-in for this user.</summary>
    public async Task<HttpClient> ClientFor(long userId, IEnumerable<string> permissions, int companyId = CompanyId,
        string bucket = null, string listStorages = null, int roleLevel = 2)
    {
        using var signIn = new HttpClient();
        var reply = await signIn.PostAsJsonAsync(StubsUrl + "/api/token", new
        {
            userId, name = "User " + userId, companyId, roleLevel, permissions,
            bucketName = bucket, accessKey = "test", secretKey = "test", endPoint = S3Url, listStorages,
        });
        reply.EnsureSuccessStatusCode();
        var token = (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // The first CreateClient call builds and starts the host; the Bearer header is then sent
        // with every request this client makes.
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Every action (0 view .. 7) on the given function codes.</summary>
    public static IEnumerable<string> AllRights(params string[] functionCodes) =>
        functionCodes.SelectMany(code => Enumerable.Range(0, 8).Select(action => $"{code}:{action}"));

    public override async ValueTask DisposeAsync()
    {
        // The host is stopped first so the API holds no open sessions when the database is
        // dropped.
        await base.DisposeAsync();
        if (_connectionString == null) return;
        NpgsqlConnection.ClearAllPools();
        // Connects to the "postgres" database, because PostgreSQL does not drop the database a
        // session is connected to; WITH (FORCE) ends any sessions still open on it.
        var admin = new NpgsqlConnectionStringBuilder(_connectionString) { Database = "postgres" }.ConnectionString;
        await using var connection = new NpgsqlConnection(admin);
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

public static class JsonExtensions
{
    /// <summary>Reads the service's envelope: meta.error_code and data.</summary>
    public static async Task<(int code, JsonElement data, JsonElement body)> ReadEnvelope(this HttpResponseMessage response)
    {
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        int code = body.GetProperty("meta").GetProperty("error_code").GetInt32();
        // When the reply has no data, data stays a default JsonElement, and reading properties
        // from it throws; the code is read in every case.
        body.TryGetProperty("data", out var data);
        return (code, data, body);
    }
}

public static class ArchiveRoutes
{
    /// <summary>A folder made through POST api/cms/Archives/{type}; its id.</summary>
    public static async Task<int> CreateFolder(this HttpClient client, string name, int parentId = 0, int type = 1,
        object permissions = null)
    {
        var (code, data, body) = await (await client.PostAsJsonAsync($"/api/cms/Archives/{type}",
            new { name, parentId, listArchivesPermission = permissions })).ReadEnvelope();
        // Passing the whole body as the message shows the full reply when the code is not 200.
        Assert.True(code == 200, body.ToString());
        return data.GetProperty("id").GetInt32();
    }
}

/*
 * Runs the backup and clear flows against the backup service, the object store and the message
 * broker, with the API on a real local port so that the service can post its result to the API's
 * webhook. A run is first recorded through SaveData and then started. Its status field is then
 * polled until the callback has written it. After that the tests check the bucket contents, the
 * notification copied off the broker and the database rows. xUnit builds a new test class instance
 * for each test, and each instance draws a random company id, so each test's runs, buckets and
 * rows are its own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Npgsql;
using RabbitMQ.Client;

namespace Api.Tests;

/// <summary>
/// The API on a real port, so that the backup service can call it back, and on the database that
/// the backup service dumps and clears (stubs/Services/appsettings.json, Backup:ConnectionString).
/// Each run works for companies of its own there.
/// </summary>
public class BackupFactory : ApiFactory
{
    /// <summary>
    /// The database name put into DefaultConnection, so that the API writes to the same database
    /// that the backup service dumps and clears.
    /// </summary>
    public const string BackupDatabase = "ocr";
    public readonly int Port;

    public BackupFactory()
    {
        // Binding a listener to port 0 lets the system pick a free port; the port is read and the
        // listener is disposed, which frees the port for Kestrel.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        // Hosts the factory on a real socket at that port, so that the backup service, outside
        // this process, can reach the webhook URL set below.
        UseKestrel(Port);
        StartServer();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureAppConfiguration((_, config) =>
        {
            // The configuration gathered so far is built to read the current connection string,
            // whose database name alone is replaced; the in-memory source is added last, so its
            // two keys override earlier values.
            var current = config.Build();
            config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DefaultConnection"] = new NpgsqlConnectionStringBuilder(
                    current.GetConnectionString("DefaultConnection")) { Database = BackupDatabase }.ConnectionString,
                ["AppSettings:UrlWebhookBackupClear"] = $"http://127.0.0.1:{Port}/api/cms/WebHook/HandleApiBackUp",
            });
        });
    }
}

public class BackupTests : IClassFixture<BackupFactory>
{
    private readonly BackupFactory _factory;
    /// <summary>
    /// The company id is unique to each test instance; the clear test also uses the next id, for a
    /// second company.
    /// </summary>
    private readonly int _company = Random.Shared.Next(100_000, 1_000_000);

    public BackupTests(BackupFactory factory) => _factory = factory;

    /// <summary>
    /// A client for the S3-compatible store at ApiFactory.S3Url; path-style addressing puts the
    /// bucket name in the URL path instead of the host name.
    /// </summary>
    private static AmazonS3Client S3() => new(new BasicAWSCredentials("test", "test"),
        new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });

    /// <summary>
    /// Polls the run every 200 ms, up to 100 times (about 20 seconds plus request time), until the
    /// named status field is no longer JSON null, meaning the callback has written it; if it stays
    /// null, the method throws TimeoutException.
    /// </summary>
    private static async Task<JsonElement> WaitFor(HttpClient client, int id, string status)
    {
        for (int i = 0; i < 100; i++)
        {
            var (_, run, _) = await (await client.GetAsync($"/api/cms/Backup/{id}")).ReadEnvelope();
            if (run.GetProperty(status).ValueKind != JsonValueKind.Null) return run;
            await Task.Delay(200);
        }
        throw new TimeoutException($"run {id}: no {status}");
    }

    /// <summary>
    /// Records a run through SaveData and returns the new run's id, which the Backup calls and
    /// WaitFor then use.
    /// </summary>
    private static async Task<int> Record(HttpClient client, object run)
    {
        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/Backup/SaveData", run)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data.GetProperty("id").GetInt32();
    }

    [Fact]
    public async Task A_backup_run_is_recorded_sent_and_written_back_with_the_dump_in_the_bucket()
    {
        // A queue of this test, bound to the notification exchange beside its queue, gets a copy.
        await using var rabbit = await new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnectionAsync();
        await using var channel = await rabbit.CreateChannelAsync();
        // RabbitMQ refuses to redeclare an existing exchange with other settings, so the type and
        // durability here must match the exchange's own. A fanout exchange ignores routing keys,
        // so the server-named queue bound with an empty key gets a copy of every message. The
        // binding is made before the run starts, because a message published earlier would not
        // reach this queue.
        await channel.ExchangeDeclareAsync("notification-signalr", ExchangeType.Fanout, durable: true);
        var copy = (await channel.QueueDeclareAsync()).QueueName;
        await channel.QueueBindAsync(copy, "notification-signalr", "");

        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), _company);
        var id = await Record(client, new { isBackupDatabase = true, fileLocation = "backups", fileExtension = ".sql.gz" });

        // The location is the company's bucket followed by the prefix db, which the listing below
        // reads back as db/.
        var bucket = "backups-" + _company;
        var (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Backup/Backup",
            new { id, location = bucket + "/db", type = "database", compression_type = "gzip" })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        var run = await WaitFor(client, id, "backupStatus");
        Assert.Equal("success", run.GetProperty("backupStatus").GetString());
        // A backup run sets only backupStatus; clearStatus stays null.
        Assert.Equal(JsonValueKind.Null, run.GetProperty("clearStatus").ValueKind);

        using var s3 = S3();
        // Single requires exactly one object under db/ in this test's fresh bucket, namely this
        // run's dump.
        var dump = (await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = "db/" })).S3Objects.Single();
        Assert.EndsWith(".sql.gz", dump.Key);
        using var stream = (await s3.GetObjectAsync(bucket, dump.Key)).ResponseStream;
        // The object is read through gzip, as compression_type asked, and the text must hold the
        // CREATE TABLE statement for the backup table.
        using var text = new StreamReader(new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress));
        Assert.Contains("CREATE TABLE public.backup", await text.ReadToEndAsync());

        // The callback's notification went to its queue, for the user who recorded the run.
        BasicGetResult got = null;
        // Polls the copy queue up to 50 times at 200 ms each; if no message arrives, got stays
        // null and the test fails on the next line.
        for (int i = 0; i < 50 && (got = await channel.BasicGetAsync(copy, autoAck: true)) == null; i++)
            await Task.Delay(200);
        // The message body is JSON whose message property holds the notification: the run id, the
        // recording user 1 and the status.
        var notification = JsonDocument.Parse(Encoding.UTF8.GetString(got.Body.Span)).RootElement.GetProperty("message");
        Assert.Equal(id, notification.GetProperty("itemId").GetInt32());
        Assert.Equal(1, notification.GetProperty("userId").GetInt64());
        Assert.Equal("success", notification.GetProperty("message").GetString());

        var (_, page, _) = await (await client.GetAsync("/api/cms/Backup/GetByPage?page=1&page_size=10")).ReadEnvelope();
        // This company is new, so the page and GetAll each hold only this run.
        Assert.Equal(id, page.EnumerateArray().Single().GetProperty("id").GetInt32());
        var (_, all, _) = await (await client.GetAsync("/api/cms/Backup/GetAll")).ReadEnvelope();
        Assert.Equal(1, all.GetArrayLength());
    }

    [Fact]
    public async Task A_clear_removes_one_companys_objects_and_rows_and_leaves_anothers()
    {
        // A second company whose objects and rows must survive the clear of the first.
        int other = _company + 1;
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), _company);
        var otherClient = await _factory.ClientFor(2, ApiFactory.AllRights("QLKLT"), other);
        using var s3 = S3();
        // Each company gets a bucket named company-{id} with two objects, one of them under a
        // prefix, so the clear is also checked on nested keys.
        foreach (var company in new[] { _company, other })
        {
            await s3.PutBucketAsync($"company-{company}");
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = $"company-{company}", Key = "a/scan.pdf", ContentBody = "pdf" });
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = $"company-{company}", Key = "b.json", ContentBody = "{}" });
        }
        foreach (var c in new[] { client, otherClient })
        {
            // One sheet with one item per company, so both attendance tables have a row to clear
            // and a row to keep.
            var (saved, _, _) = await (await c.PostAsJsonAsync("/api/cms/Attendance", new { workDate = "2026-01-05", type = 1,
                attendanceItems = new[] { new { userId = 11, unitPriceItemId = 1 } } })).ReadEnvelope();
            Assert.Equal(200, saved);
        }

        var id = await Record(client, new { isClearMinio = true, isClearAttendance = true });
        // Clearing needs the delete right; the insert right alone is refused.
        var insertOnly = await _factory.ClientFor(3, new[] { "QLKLT:1" }, _company);
        var (code, _, body) = await (await insertOnly.PostAsJsonAsync("/api/cms/Backup/ClearMinio", new { id, type = "minio" })).ReadEnvelope();
        Assert.Equal(403, code);
        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Backup/ClearMinio", new { id, type = "minio" })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal("success", (await WaitFor(client, id, "clearStatus")).GetProperty("clearStatus").GetString());
        // This company's bucket is left empty while the other company's bucket still holds both
        // objects.
        Assert.Empty((await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = $"company-{_company}" })).S3Objects);
        Assert.Equal(2, (await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = $"company-{other}" })).S3Objects.Count);

        // A second run is recorded because the first run's clearStatus is already set, so WaitFor
        // on it would return at once.
        var second = await Record(client, new { isClearAttendance = true });
        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Backup/ClearPostgresSelective", new { id = second, type = "postgres" })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal("success", (await WaitFor(client, second, "clearStatus")).GetProperty("clearStatus").GetString());
        // The rows are counted straight in the database, per company, and only this company's
        // attendance rows are gone.
        Assert.Equal(0, await Count("attendances", _company));
        Assert.Equal(0, await Count("attendanceitems", _company));
        Assert.Equal(1, await Count("attendances", other));
        Assert.Equal(1, await Count("attendanceitems", other));
    }

    [Fact]
    public async Task A_callback_for_a_run_that_does_not_exist_answers_404()
    {
        // CreateClient adds no token, so the 404 in the envelope shows that the webhook is reached
        // without one; int.MaxValue matches no recorded run.
        var response = await _factory.CreateClient().PostAsJsonAsync("/api/cms/WebHook/HandleApiBackUp",
            new { id = int.MaxValue, status = "success", message = "Backup database success" });

        var (code, _, _) = await response.ReadEnvelope();
        Assert.Equal(404, code);
    }

    /// <summary>
    /// Counts a company's rows in the database that the factory's configuration names; the table
    /// name is put into the SQL text, so only the fixed names above are passed, while the company
    /// goes in as a parameter.
    /// </summary>
    private async Task<long> Count(string table, int company)
    {
        var configuration = (IConfiguration)_factory.Services.GetService(typeof(IConfiguration));
        await using var connection = new NpgsqlConnection(configuration.GetConnectionString("DefaultConnection"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand($"SELECT count(*) FROM {table} WHERE companyid = @company", connection);
        command.Parameters.AddWithValue("company", company);
        return (long)await command.ExecuteScalarAsync();
    }
}

// Stand-in for the backup service that the API calls through UtilsService (AppSettings:UrlBackupService):
// it answers at once, does the work on this machine, then posts the result (ResponseApiBackUp) to
// the request's webhook_url.
// - backup: pg_dump of the database (Backup:ConnectionString), gzipped when compression_type says
//   gzip/gz, stored in the S3 server at location ("bucket/prefix").
// - clear-minio: removes every object of the company's bucket (Backup:CompanyBucket, e.g. "company-{0}").
// - clear-postgres-selective: removes the company's rows from the tables that the Backup row's
//   IsClear* flags select (the row is read by id from the same database).
using System.Diagnostics;
using System.IO.Compression;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Npgsql;

namespace Stubs.Services;

public static class Backup
{
    public class BackupRequest
    {
        public int id { get; set; }
        public int company_id { get; set; }
        public string webhook_url { get; set; }
        public string location { get; set; }
        public string type { get; set; }
        public string compression_type { get; set; }
    }

    /// <summary>Tables of this program's database that each IsClear* flag selects, children first.
    /// Employees, function roles, departments and positions live in other services' databases.</summary>
    private static readonly Dictionary<string, string[]> ClearTables = new()
    {
        ["iscleartemplateform"] = new[] { "templateform" },
        ["isclearattendance"] = new[] { "attendanceitems", "attendances" },
        ["isclearphysicalwarehouse"] = new[] { "physicalwarehouseitems", "physicalwarehouses" },
        ["isclearunitprice"] = new[] { "unitpriceitems", "unitprices" },
        ["isclearemployee"] = Array.Empty<string>(),
        ["isclearfunctionrole"] = Array.Empty<string>(),
        ["iscleardepartment"] = Array.Empty<string>(),
        ["isclearposition"] = Array.Empty<string>(),
    };

    /// <summary>Digitisation (SH) folders are archive type 1, reorganisation (CL) folders type 2.</summary>
    private static readonly Dictionary<string, int> ClearArchiveTypes = new() { ["isclearsh"] = 1, ["isclearcl"] = 2 };

    public static void Map(WebApplication app)
    {
        var settings = app.Configuration.GetSection("Backup");
        var group = app.MapGroup("/api/backup-service");
        var logger = app.Logger;
        group.MapPost("/backup", (BackupRequest request, IHttpClientFactory http) =>
            Accept(request, http, logger, "Backup database", () => DumpDatabase(settings, request)));
        group.MapPost("/clear-minio", (BackupRequest request, IHttpClientFactory http) =>
            Accept(request, http, logger, "Clear MinIO", () => ClearBucket(settings, request)));
        group.MapPost("/clear-postgres-selective", (BackupRequest request, IHttpClientFactory http) =>
            Accept(request, http, logger, "Clear PostgreSQL", () => ClearRows(settings, request)));
    }

    /// <summary>The API files the status under BackupStatus or ClearStatus by the word "Backup" or
    /// "Clear" in the message.</summary>
    private static IResult Accept(BackupRequest request, IHttpClientFactory http, ILogger logger, string job, Func<Task<object>> work)
    {
        _ = Task.Run(async () =>
        {
            string status = "success";
            object data;
            try
            {
                data = await work();
            }
            catch (Exception e)
            {
                status = "failed";
                data = e.Message;
                logger.LogError(e, "{Job} of run {Id} failed", job, request.id);
            }
            var result = new { Id = request.id, Status = status, Message = $"{job} {status}", Timestamp = DateTime.Now.ToString("o"), Data = data };
            await http.CreateClient().PostAsJsonAsync(request.webhook_url, result);
        });
        return Results.Ok(new { accepted = true, request.id });
    }

    private static async Task<object> DumpDatabase(IConfiguration settings, BackupRequest request)
    {
        var db = new NpgsqlConnectionStringBuilder(settings["ConnectionString"]);
        var start = new ProcessStartInfo("pg_dump", $"-h {db.Host} -p {db.Port} -U {db.Username} -d {db.Database} --no-owner")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["PGPASSWORD"] = db.Password;
        using var process = Process.Start(start);
        var dump = new MemoryStream();
        var errors = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.BaseStream.CopyToAsync(dump);
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("pg_dump: " + await errors);

        var gzip = request.compression_type is "gzip" or "gz";
        var body = new MemoryStream();
        if (gzip)
        {
            using (var zip = new GZipStream(body, CompressionLevel.Optimal, leaveOpen: true))
                await zip.WriteAsync(dump.ToArray());
        }
        else
            await body.WriteAsync(dump.ToArray());
        body.Position = 0;
        var size = body.Length;

        var location = (request.location ?? "backup").Trim('/');
        var bucket = location.Split('/')[0];
        var prefix = location.Length > bucket.Length ? location[(bucket.Length + 1)..] + "/" : "";
        var key = $"{prefix}{db.Database}_{request.company_id}_{request.id}_{DateTime.Now:yyyyMMddHHmmss}.sql{(gzip ? ".gz" : "")}";
        using var s3 = Client(settings);
        try { await s3.PutBucketAsync(bucket); } catch (AmazonS3Exception) { /* already there */ }
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, InputStream = body });
        return new { bucket, key, size };
    }

    private static async Task<object> ClearBucket(IConfiguration settings, BackupRequest request)
    {
        var bucket = string.Format(settings["CompanyBucket"] ?? "company-{0}", request.company_id);
        using var s3 = Client(settings);
        int removed = 0;
        ListObjectsV2Response page;
        do
        {
            page = await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket });
            if (page.S3Objects.Count == 0) break;
            await s3.DeleteObjectsAsync(new DeleteObjectsRequest
            {
                BucketName = bucket,
                Objects = page.S3Objects.Select(o => new KeyVersion { Key = o.Key }).ToList(),
            });
            removed += page.S3Objects.Count;
        } while (page.IsTruncated);
        return new { bucket, removed };
    }

    private static async Task<object> ClearRows(IConfiguration settings, BackupRequest request)
    {
        await using var connection = new NpgsqlConnection(settings["ConnectionString"]);
        await connection.OpenAsync();
        var flags = new Dictionary<string, bool>();
        await using (var read = new NpgsqlCommand("SELECT * FROM backup WHERE id = @id AND companyid = @company", connection))
        {
            read.Parameters.AddWithValue("id", request.id);
            read.Parameters.AddWithValue("company", request.company_id);
            await using var row = await read.ExecuteReaderAsync();
            if (!await row.ReadAsync())
                throw new InvalidOperationException($"Backup run {request.id} of company {request.company_id} not found");
            foreach (var flag in ClearTables.Keys.Concat(ClearArchiveTypes.Keys))
                flags[flag] = row.GetBoolean(row.GetOrdinal(flag));
        }

        var removed = new Dictionary<string, int>();
        await using var transaction = await connection.BeginTransactionAsync();
        async Task Delete(string table, string sql, object archiveType = null)
        {
            await using var command = new NpgsqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("company", request.company_id);
            if (archiveType != null) command.Parameters.AddWithValue("type", archiveType);
            removed[table] = removed.GetValueOrDefault(table) + await command.ExecuteNonQueryAsync();
        }
        foreach (var (flag, tables) in ClearTables.Where(t => flags[t.Key]))
            foreach (var table in tables)
                await Delete(table, $"DELETE FROM {table} WHERE companyid = @company");
        foreach (var (flag, type) in ClearArchiveTypes.Where(t => flags[t.Key]))
        {
            await Delete("documents", "DELETE FROM documents WHERE companyid = @company AND folderid IN " +
                "(SELECT id FROM archives WHERE companyid = @company AND type = @type)", (short)type);
            await Delete("archives", "DELETE FROM archives WHERE companyid = @company AND type = @type", (short)type);
        }
        await transaction.CommitAsync();
        return removed;
    }

    private static AmazonS3Client Client(IConfiguration settings) =>
        new(new BasicAWSCredentials(settings["AccessKey"] ?? "test", settings["SecretKey"] ?? "test"),
            new AmazonS3Config { ServiceURL = settings["S3Url"] ?? "http://127.0.0.1:9000", ForcePathStyle = true });
}

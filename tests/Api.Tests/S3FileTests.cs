/*
 * Integration tests drive the S3 file endpoints of the CMS API through HTTP clients from the
 * shared ApiFactory. Each test makes its own bucket with NewBucket, so tests share no objects.
 * Upload returns the stored key of each file, and later calls (list, download, zip, view, move,
 * delete) take those keys back. Pdf turns a returned PDF into plain text by running the external
 * pdftotext tool.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using NPOI.XWPF.UserModel;

namespace Api.Tests;

public class S3FileTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public S3FileTests(ApiFactory factory) => _factory = factory;

    /// <summary>A client whose token names a new, empty bucket, created through the API.</summary>
    private async Task<(HttpClient client, string bucket)> NewBucket()
    {
        // Ten hex digits from a fresh Guid make a lowercase name unique to this test, so parallel
        // tests and reruns never see each other's objects.
        string bucket = "s3t-" + Guid.NewGuid().ToString("N")[..10];
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), bucket: bucket);
        // The bucket has to be created through the API before any upload or listing, and the test
        // fails here unless the envelope code is 200.
        var (code, _, _) = await (await client.PostAsJsonAsync("/api/cms/S3File/CreateBucketToS3", new { bucketName = bucket })).ReadEnvelope();
        Assert.Equal(200, code);
        return (client, bucket);
    }

    private static async Task<List<(string fileName, string path)>> Upload(HttpClient client, params (string name, byte[] bytes)[] files)
    {
        var form = new MultipartFormDataContent();
        // Every part uses the same form field name "files", and the response is read back as one
        // entry per part.
        foreach (var (name, bytes) in files) form.Add(new ByteArrayContent(bytes), "files", name);
        var (code, data, _) = await (await client.PostAsync("/api/cms/S3File/UploadFileToS3/1", form)).ReadEnvelope();
        Assert.Equal(200, code);
        // The response is read in upload order; later tests index stored[0] and stored[1] on that
        // basis.
        return data.EnumerateArray().Select(e => (e.GetProperty("fileName").GetString(), e.GetProperty("path").GetString())).ToList();
    }

    private static async Task<List<string>> ListNames(HttpClient client, string bucket)
    {
        var (code, data, _) = await (await client.PostAsJsonAsync("/api/cms/S3File/GetListObjectsByPage",
            new { bucketName = bucket, page = 1, page_size = 50 })).ReadEnvelope();
        Assert.Equal(200, code);
        // The listing returns names one level deep, so keys under a folder show up as the folder
        // name.
        return data.EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();
    }

    [Fact]
    public async Task A_created_bucket_is_listed()
    {
        var (client, bucket) = await NewBucket();

        // The search on the unique bucket name should match exactly one bucket, and metadata is
        // expected to report that single match.
        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/S3File/GetListBucketByPage", new { page = 1, page_size = 0, search = bucket })).ReadEnvelope();

        Assert.Equal(200, code);
        Assert.Equal(bucket, Assert.Single(data.EnumerateArray()).GetProperty("bucketName").GetString());
        Assert.Equal(1, body.GetProperty("metadata").GetInt32());
    }

    [Fact]
    public async Task Uploaded_files_are_listed_under_their_stored_names()
    {
        var (client, bucket) = await NewBucket();

        var stored = await Upload(client, ("a.txt", "first"u8.ToArray()), ("b.txt", "second"u8.ToArray()));

        Assert.Equal(new[] { "a.txt", "b.txt" }, stored.Select(s => s.fileName));
        // The stored key keeps the base name and extension and puts a 17-digit number before the
        // extension, for example a-20240101120000123.txt has that shape.
        Assert.Matches(@"^a-\d{17}\.txt$", stored[0].path);
        Assert.Equal(stored.Select(s => s.path).OrderBy(p => p), (await ListNames(client, bucket)).OrderBy(p => p));
    }

    [Fact]
    public async Task A_listing_holds_the_keys_past_the_first_thousand()
    {
        var (client, bucket) = await NewBucket();
        // This client bypasses the API and writes keys straight to the S3 endpoint; path-style
        // addressing puts the bucket name in the URL path instead of the host name.
        using var s3 = new Amazon.S3.AmazonS3Client("test", "test", new Amazon.S3.AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });
        // The 1000 keys under a/ plus z/last.txt make 1001 keys, which is more than one S3 list
        // page of 1000 can hold. They are sent in batches of 50 parallel puts. The z folder
        // appears only if the listing reads past the first page.
        foreach (var keys in Enumerable.Range(0, 1000).Select(i => $"a/{i:D4}.txt").Append("z/last.txt").Chunk(50))
            await Task.WhenAll(keys.Select(key => s3.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = bucket, Key = key, ContentBody = "x" })));

        Assert.Equal(new[] { "a", "z" }, await ListNames(client, bucket));
    }

    [Theory]
    [InlineData("note.txt", "text/plain")]
    [InlineData("note.hs1", "application/octet-stream")]
    public async Task A_downloaded_file_has_its_bytes_and_type(string name, string type)
    {
        var (client, _) = await NewBucket();
        var stored = await Upload(client, (name, "hello archive"u8.ToArray()));

        var response = await client.PostAsJsonAsync("/api/cms/S3File/DownloadFileFromS3", new { fileName = name, path = stored[0].path });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(type, response.Content.Headers.ContentType.MediaType);
        Assert.Equal("hello archive", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Two_files_download_as_a_zip_that_holds_both()
    {
        var (client, _) = await NewBucket();
        var stored = await Upload(client, ("one.txt", "1111"u8.ToArray()), ("two.txt", "2222"u8.ToArray()));

        var response = await client.PostAsJsonAsync("/api/cms/S3File/DownloadMultiFileFromS3",
            stored.Select(s => new { fileName = s.fileName, path = s.path }));

        Assert.Equal("application/zip", response.Content.Headers.ContentType.MediaType);
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        // Entries are keyed by file name without any directory part, and each is read in full as
        // text.
        var entries = zip.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Equal("1111", entries["one.txt"]);
        Assert.Equal("2222", entries["two.txt"]);
    }

    [Fact]
    public async Task A_docx_is_viewed_as_a_pdf_with_its_text()
    {
        var (client, _) = await NewBucket();
        var docx = new XWPFDocument();
        // The accented text in both the paragraph and the table cell checks that the PDF
        // conversion keeps body and table text with its diacritics.
        docx.CreateParagraph().CreateRun().SetText("Biên bản bàn giao hồ sơ");
        docx.CreateTable(1, 2).GetRow(0).GetCell(1).SetText("Phông lưu trữ số 12");
        var bytes = new MemoryStream();
        docx.Write(bytes);
        var stored = await Upload(client, ("bien-ban.docx", bytes.ToArray()));

        var response = await client.PostAsJsonAsync("/api/cms/S3File/ViewFileFromS3On/1", new { fileName = "bien-ban.docx", path = stored[0].path });

        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        string text = Pdf.Text(await response.Content.ReadAsByteArrayAsync());
        Assert.Contains("Biên bản bàn giao hồ sơ", text);
        Assert.Contains("Phông lưu trữ số 12", text);
    }

    [Fact]
    public async Task A_file_is_moved_and_another_deleted()
    {
        var (client, bucket) = await NewBucket();
        var stored = await Upload(client, ("keep.txt", "k"u8.ToArray()), ("drop.txt", "d"u8.ToArray()));

        // The move reports success as a boolean true in the envelope data, not only as code 200.
        var (moved, movedData, _) = await (await client.PostAsync(
            $"/api/cms/S3File/MoveFileInS3?oldKey={stored[0].path}&newKey=archive/keep.txt", null)).ReadEnvelope();
        var (deleted, _, _) = await (await client.PostAsJsonAsync("/api/cms/S3File/DeleteFileFromS3", new { path = stored[1].path })).ReadEnvelope();

        Assert.Equal(200, moved);
        Assert.True(movedData.GetBoolean());
        Assert.Equal(200, deleted);
        // After the move and the delete, the only top-level name left is the archive folder, so
        // the original keys of both files are gone.
        Assert.Equal(new[] { "archive" }, await ListNames(client, bucket));
        var download = await client.PostAsJsonAsync("/api/cms/S3File/DownloadFileFromS3", new { fileName = "keep.txt", path = "archive/keep.txt" });
        Assert.Equal("k", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Downloading_a_missing_key_answers_with_the_service_error()
    {
        var (client, _) = await NewBucket();

        var response = await client.PostAsJsonAsync("/api/cms/S3File/DownloadFileFromS3", new { fileName = "none.txt", path = "none.txt" });

        // The missing key is expected to come back as a 400 both in the HTTP status and in the
        // envelope code.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(400, (await response.ReadEnvelope()).code);
    }
}

/// <summary>The text of a PDF, as pdftotext reads it, with each run of white space as one space.</summary>
public static class Pdf
{
    public static string Text(byte[] pdf)
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        try
        {
            // The "-" argument sends the extracted text to standard output, which is redirected
            // here.
            using var process = Process.Start(new ProcessStartInfo("pdftotext", $"-enc UTF-8 {file} -") { RedirectStandardOutput = true });
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // stall the child process while the test waits on it.
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // Line breaks from table cells and page layout are collapsed to single spaces, so
            // Contains checks can match phrases whatever their layout.
            return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
        }
        finally
        {
            // The temporary file is deleted even when the exit-code assertion throws.
            File.Delete(file);
        }
    }
}

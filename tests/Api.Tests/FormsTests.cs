using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using NPOI.XWPF.UserModel;

namespace Api.Tests;

public class FormsTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public FormsTests(ApiFactory factory) => _factory = factory;

    /// <summary>A client with every right, whose token names a new bucket.</summary>
    private async Task<HttpClient> Client()
    {
        string bucket = "forms-" + Guid.NewGuid().ToString("N")[..10];
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT", "DVBQ"), bucket: bucket);
        var created = await client.PostAsJsonAsync("/api/cms/S3File/CreateBucketToS3", new { bucketName = bucket });
        Assert.Equal(200, (await created.ReadEnvelope()).code);
        return client;
    }

    /// <summary>A .docx whose paragraphs are made of the given runs.</summary>
    private static byte[] Docx(params string[][] paragraphs)
    {
        var docx = new XWPFDocument();
        foreach (var runs in paragraphs)
        {
            var p = docx.CreateParagraph();
            foreach (var run in runs) p.CreateRun().SetText(run);
        }
        var bytes = new MemoryStream();
        docx.Write(bytes);
        return bytes.ToArray();
    }

    private static async Task<JsonElement> UploadTemplate(HttpClient client, int documentFormId, string name, byte[] bytes)
    {
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(bytes), "file", name },
            { new StringContent(documentFormId.ToString()), "documentFormId" },
        };
        var (code, data, _) = await (await client.PostAsync("/api/cms/TemplateForms/Upload", form)).ReadEnvelope();
        Assert.Equal(200, code);
        return data;
    }

    [Fact]
    public async Task A_template_is_uploaded_listed_and_downloaded()
    {
        var client = await Client();
        var bytes = Docx(new[] { "Mẫu hợp đồng nội bộ" });

        var uploaded = await UploadTemplate(client, 3, "hop-dong.docx", bytes);
        var (code, list, _) = await (await client.GetAsync("/api/cms/TemplateForms/GetByDocumentFormIdv2/3")).ReadEnvelope();
        var download = await client.GetAsync("/api/cms/TemplateForms/DownloadByDocumentFormId/3");

        Assert.Equal(200, code);
        var listed = Assert.Single(list.EnumerateArray());
        Assert.Equal(uploaded.GetProperty("id").GetInt32(), listed.GetProperty("id").GetInt32());
        Assert.Equal("hop-dong.docx", listed.GetProperty("templateFileName").GetString());
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_template_from_storage_gives_a_pdf_with_the_values()
    {
        var client = await Client();
        // Word often splits a placeholder over several runs.
        var template = await UploadTemplate(client, 4, "hop-dong-ktt.docx", Docx(
            new[] { "Bên A: {{Ben", "A}}" }, new[] { "Giá trị: {{GiaTri}} đồng, ký ngày {{GiaTri}}" }));

        var response = await client.PostAsJsonAsync("/api/cms/TemplateForms/GenerateDoc", new
        {
            templateFormId = template.GetProperty("id").GetInt32(),
            placeholders = new Dictionary<string, string> { ["BenA"] = "Công ty Lưu trữ Số", ["GiaTri"] = "125000" },
        });

        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        string text = Pdf.Text(await response.Content.ReadAsByteArrayAsync());
        Assert.Contains("Bên A: Công ty Lưu trữ Số", text);
        Assert.Contains("Giá trị: 125000 đồng, ký ngày 125000", text);
    }

    [Fact]
    public async Task A_bundled_template_gives_a_pdf_with_the_values_and_the_picture_in_place_of_its_placeholder()
    {
        var client = await Client();
        // The service takes pictures from wwwroot/uploads/images under the working directory.
        string images = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "images");
        Directory.CreateDirectory(images);
        File.WriteAllBytes(Path.Combine(images, "before.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));

        var response = await client.PostAsJsonAsync("/api/cms/TemplateForms/GenerateDocLocal/1", new
        {
            beforeImageName = "before.png",
            placeholders = new Dictionary<string, string> { ["TotalPages"] = "48", ["FromPage"] = "01", ["ToPage"] = "48" },
        });

        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        string text = Pdf.Text(await response.Content.ReadAsByteArrayAsync());
        Assert.Contains("Hồ sơ này gồm có: 48 tờ", text);
        Assert.Contains("Được đánh số từ số 01 đến số 48", text);
        Assert.DoesNotContain("{{IMAGE_BEFORE}}", text);
        Assert.Contains("{{IMAGE_AFTER}}", text);
    }

    [Fact]
    public async Task Downloading_for_a_form_without_a_template_answers_with_the_service_error()
    {
        var client = await Client();

        var response = await client.GetAsync("/api/cms/TemplateForms/DownloadByDocumentFormId/5");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(404, (await response.ReadEnvelope()).code);
    }
}

/*
 * Checks the endpoints that produce documents. These cover Word templates stored per form and
 * filled into PDFs, printed labels for boxes and storage units, the catalogue sheet export, names
 * suggested from stored documents, and cover fields read from an uploaded PDF. Every test starts
 * from a client whose token names a fresh bucket, which the client creates first, so one test's
 * stored templates stay apart from another's. Templates are built in memory with NPOI, PDFs are
 * read back as text through Pdf.Text, and some rows are written straight through the API's
 * DbContext.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using DevExpress.XtraRichEdit;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using Document = ALSAVAN.Ocr.Api.Entities.Document;

namespace Api.Tests;

public class FormsTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public FormsTests(ApiFactory factory) => _factory = factory;

    /// <summary>A client with every right, whose token names a new bucket.</summary>
    private async Task<HttpClient> Client()
    {
        // Ten hex characters of a new GUID give a short bucket name that differs on each call; the
        // bucket is created through the API before the client is handed out.
        string bucket = "forms-" + Guid.NewGuid().ToString("N")[..10];
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT", "DVBQ"), bucket: bucket);
        var created = await client.PostAsJsonAsync("/api/cms/S3File/CreateBucketToS3", new { bucketName = bucket });
        Assert.Equal(200, (await created.ReadEnvelope()).code);
        return client;
    }

    /// <summary>A .docx whose paragraphs are made of the given runs.</summary>
    private static byte[] Docx(params string[][] paragraphs)
    {
        // Each inner array is one paragraph and each string in it one run, so a test can split a
        // placeholder across runs.
        var docx = new XWPFDocument();
        foreach (var runs in paragraphs)
        {
            var p = docx.CreateParagraph();
            foreach (var run in runs) p.CreateRun().SetText(run);
        }
        // Write puts the whole package in the stream, and ToArray copies all of it whatever the
        // stream's position.
        var bytes = new MemoryStream();
        docx.Write(bytes);
        return bytes.ToArray();
    }

    private static async Task<JsonElement> UploadTemplate(HttpClient client, int documentFormId, string name, byte[] bytes)
    {
        // The file part carries the file name that the listing later reports as templateFileName,
        // and documentFormId ties the template to a form.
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

        // Only this test uses form id 3, so the listing and the download by that id find just this
        // template.
        var uploaded = await UploadTemplate(client, 3, "hop-dong.docx", bytes);
        var (code, list, _) = await (await client.GetAsync("/api/cms/TemplateForms/GetByDocumentFormIdv2/3")).ReadEnvelope();
        var download = await client.GetAsync("/api/cms/TemplateForms/DownloadByDocumentFormId/3");

        Assert.Equal(200, code);
        var listed = Assert.Single(list.EnumerateArray());
        Assert.Equal(uploaded.GetProperty("id").GetInt32(), listed.GetProperty("id").GetInt32());
        Assert.Equal("hop-dong.docx", listed.GetProperty("templateFileName").GetString());
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        // The download gives back exactly the uploaded bytes.
        Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_template_from_storage_gives_a_pdf_with_the_values()
    {
        var client = await Client();
        // Word often splits a placeholder over several runs.
        var template = await UploadTemplate(client, 4, "hop-dong-ktt.docx", Docx(
            new[] { "Bên A: {{Ben", "A}}" }, new[] { "Giá trị: {{GiaTri}} đồng, ký ngày {{GiaTri}}" }));

        // BenA is split over two runs, and GiaTri appears twice in one run; the text read back
        // shows that every case was replaced.
        var response = await client.PostAsJsonAsync("/api/cms/TemplateForms/GenerateDoc", new
        {
            templateFormId = template.GetProperty("id").GetInt32(),
            placeholders = new Dictionary<string, string> { ["BenA"] = "Công ty Lưu trữ Số", ["GiaTri"] = "125000" },
        });

        // The answer is the PDF itself, not an envelope, so its content type is checked before the
        // text is read.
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
        // Writes the bytes that the request names as before.png; the file stays under the working
        // directory after the test.
        File.WriteAllBytes(Path.Combine(images, "before.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));

        // Template 1 is bundled with the service, not uploaded, so it is checked only through the
        // values sent and the text read back.
        var response = await client.PostAsJsonAsync("/api/cms/TemplateForms/GenerateDocLocal/1", new
        {
            beforeImageName = "before.png",
            placeholders = new Dictionary<string, string> { ["TotalPages"] = "48", ["FromPage"] = "01", ["ToPage"] = "48" },
        });

        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        string text = Pdf.Text(await response.Content.ReadAsByteArrayAsync());
        Assert.Contains("Hồ sơ này gồm có: 48 tờ", text);
        Assert.Contains("Được đánh số từ số 01 đến số 48", text);
        // Only the before picture is named, so only IMAGE_BEFORE is replaced and IMAGE_AFTER stays
        // in the text.
        Assert.DoesNotContain("{{IMAGE_BEFORE}}", text);
        Assert.Contains("{{IMAGE_AFTER}}", text);
    }

    [Fact]
    public async Task Downloading_for_a_form_without_a_template_answers_with_the_service_error()
    {
        var client = await Client();

        // No test uploads a template for form id 5; the HTTP status is 400 while the envelope
        // carries 404.
        var response = await client.GetAsync("/api/cms/TemplateForms/DownloadByDocumentFormId/5");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(404, (await response.ReadEnvelope()).code);
    }

    /// <summary>
    /// Runs the work against the API's DbContext from a new scope, which is disposed with the
    /// context once the work completes.
    /// </summary>
    private async Task InDb(Func<ALSAVANDbContext, Task> work)
    {
        using var scope = _factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>());
    }

    /// <summary>
    /// Posts, requires envelope code 200 (printing the whole body otherwise) and returns the data
    /// part.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string url, object body)
    {
        var (code, data, envelope) = await (await client.PostAsJsonAsync(url, body)).ReadEnvelope();
        Assert.True(code == 200, envelope.ToString());
        return data;
    }

    /// <summary>A fond, a folder and two storage units of both.</summary>
    private async Task<(HttpClient client, int folder, Guid[] units)> Catalogue(string folderName)
    {
        var client = await Client();
        int fond = (await Post(client, "/api/cms/ArchivalFonds/SaveData", new { fondNumber = "12", fondName = "Phông UBND xã An Bình" })).GetProperty("id").GetInt32();
        // The folder is created with parentId 0, and its id is given to both units as archiveId.
        int folder = (await Post(client, "/api/cms/Archives/1", new { name = folderName, parentId = 0 })).GetProperty("id").GetInt32();
        var units = new List<Guid>();
        // Two units in the same folder and fond, of 2020 and 2021. totalPages is 40 plus the last
        // digit of the year, so 40 and 41. Each unit spans January 2 to December 30 of its year.
        foreach (var (number, name, term, year) in new[] { ("01", "Hồ sơ đại hội", "Vĩnh viễn", 2020), ("02", "Hồ sơ ngân sách", "20 năm", 2021) })
        {
            var unit = await Post(client, "/api/cms/StorageUnit", new
            {
                number, name, term, boxNumber = "1", archiveId = folder, archivalFondId = fond, storagePeriod = term,
                totalPages = 40 + year % 10, totalDocuments = 5, startDate = new DateTime(year, 1, 2), endDate = new DateTime(year, 12, 30),
            });
            units.Add(unit.GetProperty("id").GetGuid());
        }
        return (client, folder, units.ToArray());
    }

    [Fact]
    public async Task Box_labels_hold_every_box_printed()
    {
        var client = await Client();

        // The labels are printed from the box data posted in the request; no stored box is needed.
        var response = await client.PostAsJsonAsync("/api/cms/DocumentBox/PrintDocumentBox", new[]
        {
            new { number = "7", term = "2019-2021", archivalFondName = "Phông UBND xã An Bình", nameDocumentCategory = "Tài liệu hành chính", storageUnitNumber = "1-4" },
            new { number = "8", term = "2022", archivalFondName = "Phông UBND xã An Bình", nameDocumentCategory = "Tài liệu kế toán", storageUnitNumber = "5-9" },
        });

        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        string text = Pdf.Text(await response.Content.ReadAsByteArrayAsync());
        Assert.Contains("HỘP SỐ: 7", text);
        Assert.Contains("HỘP SỐ: 8", text);
        // The category prints in capitals, as the uppercase text read back shows.
        Assert.Contains("TÀI LIỆU KẾ TOÁN", text);
        Assert.Contains("ĐVBQ số: 5-9", text);
    }

    [Fact]
    public async Task Storage_unit_labels_hold_every_unit_printed()
    {
        var (client, _, units) = await Catalogue("Hồ sơ nhiệm kỳ 2020");

        // Posts the two unit ids to one label route and reads the PDF back as text; each route is
        // checked for the fields it prints.
        async Task<string> Print(string route)
        {
            var response = await client.PostAsJsonAsync($"/api/cms/StorageUnit/{route}", units);
            Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
            return Pdf.Text(await response.Content.ReadAsByteArrayAsync());
        }
        string names = await Print("PrintStorageUnitName");
        string archives = await Print("PrintArchiveName");
        string terms = await Print("PrintArchivalFondNameTerm");

        Assert.Contains("Hồ sơ đại hội", names);
        Assert.Contains("Hồ sơ ngân sách", names);
        // A line that ends in a hyphen loses it in the text read back.
        Assert.Contains("Hồ sơ nhiệm kỳ 2020 - 02/01/2020 30/12/2020", archives);
        Assert.Contains("Hồ sơ nhiệm kỳ 2020 - 02/01/2021 30/12/2021", archives);
        // The fond name and both terms print in capitals.
        Assert.Contains("PHÔNG UBND XÃ AN BÌNH", terms);
        Assert.Contains("VĨNH VIỄN", terms);
        Assert.Contains("20 NĂM", terms);
    }

    [Fact]
    public async Task The_dossier_catalogue_export_holds_a_row_per_unit()
    {
        var (client, _, units) = await Catalogue("Mục lục");

        var response = await client.PostAsJsonAsync("/api/cms/StorageUnit/ExportMLHS", units);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Reads the first sheet of the returned workbook; row 1 holds the headers and rows 2 and 3
        // hold the units in the order posted.
        var sheet = new XSSFWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync())).GetSheetAt(0);
        string Cell(int row, int column) => sheet.GetRow(row).GetCell(column).ToString();
        Assert.Equal("Hộp số", Cell(1, 0));
        // The first unit's row holds box number 1, its date range, 40 pages, 5 documents and its
        // term; the second row leaves the box cell empty and shows 41 pages.
        Assert.Equal(new[] { "1", "01", "Hồ sơ đại hội", "02/01/2020 - 30/12/2020", "40", "5", "Vĩnh viễn" }, Enumerable.Range(0, 7).Select(c => Cell(2, c)));
        Assert.Equal(new[] { "", "02", "Hồ sơ ngân sách", "02/01/2021 - 30/12/2021", "41" }, Enumerable.Range(0, 5).Select(c => Cell(3, c)));
    }

    [Fact]
    public async Task Suggested_names_come_from_the_catalogue_sent()
    {
        var (client, folder, units) = await Catalogue("Văn bản đến");
        // Adds two documents to the folder straight in the database, each with a JSON list of name
        // and value fields, one holding a summary and one a day.
        await InDb(db =>
        {
            foreach (var (summary, date) in new[] { ("Quyết định về việc thành lập tổ công tác", "02/03/2020"), ("Quyết định về việc kiện toàn tổ công tác", "05/06/2021") })
                db.Documents.Add(new Document
                {
                    FolderId = folder, FileName = date + ".pdf", CompanyId = ApiFactory.CompanyId,
                    JsonContent = JsonSerializer.Serialize(new[] { new { Name = "Tên loại và trích yếu", Value = summary }, new { Name = "Ngày tháng", Value = date } }),
                });
            return db.SaveChangesAsync();
        });

        // The data is a JSON string that is parsed again for its name; box names join the unit
        // names with a semicolon.
        var (boxCode, boxName, _) = await (await client.PostAsJsonAsync("/api/cms/DocumentBox/GenerateMarkdownTable", units)).ReadEnvelope();
        var (unitCode, unitName, _) = await (await client.GetAsync($"/api/cms/StorageUnit/GenerateMarkdownTable/{folder}")).ReadEnvelope();

        Assert.Equal(200, boxCode);
        Assert.Equal("Hồ sơ đại hội; Hồ sơ ngân sách", JsonDocument.Parse(boxName.GetString()).RootElement.GetProperty("name").GetString());
        Assert.Equal(200, unitCode);
        // The expected name is the words both summaries start with, then the earliest and latest
        // day in brackets.
        Assert.Equal("Quyết định về việc (02/03/2020 - 05/06/2021)", JsonDocument.Parse(unitName.GetString()).RootElement.GetProperty("name").GetString());
    }

    [Fact]
    public async Task The_cover_fields_are_read_from_the_uploaded_file()
    {
        var client = await Client();
        // Six one-line paragraphs, each a label and its value, are made into a PDF with
        // DevExpress; the page count expected below is therefore 1.
        var cover = Docx(new[] { "UBND XÃ AN BÌNH" }, new[] { "Tiêu đề hồ sơ: Hồ sơ đại hội đảng bộ" }, new[] { "Nhiệm kỳ: 2020-2025" },
            new[] { "Thời hạn bảo quản: Vĩnh viễn" }, new[] { "Mục lục số: 03" }, new[] { "ĐVBQ số: 12" });
        var pdf = new MemoryStream();
        using (var server = new RichEditDocumentServer())
        {
            server.LoadDocument(cover, DocumentFormat.OpenXml);
            server.ExportToPdf(pdf);
        }
        var file = new ByteArrayContent(pdf.ToArray());
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
        // The file goes in a part named upload_file with a PDF content type.
        var form = new MultipartFormDataContent { { file, "upload_file", "bia.pdf" } };

        var (code, data, body) = await (await client.PostAsync("/api/cms/StorageUnit/ProcessHoSoVietTay", form)).ReadEnvelope();

        Assert.True(code == 200, body.ToString());
        Assert.Equal("Hồ sơ đại hội đảng bộ", data.GetProperty("tieuDeHoSo").GetString());
        Assert.Equal("2020-2025", data.GetProperty("nhiemKy").GetString());
        Assert.Equal("Vĩnh viễn", data.GetProperty("thoiHanBaoQuan").GetString());
        Assert.Equal("03", data.GetProperty("mucLucSo").GetString());
        Assert.Equal("12", data.GetProperty("donViBaoQuan").GetString());
        // tongSoTrang comes back as a string, 1 for the single page.
        Assert.Equal("1", data.GetProperty("tongSoTrang").GetString());
    }
}

/*
 * Builds Excel exports of document metadata, zips stored files from S3-compatible storage, sends
 * notifications and audit logs through the producer, and prepares the general-data JSON attached
 * to documents. Both Excel entry points end in DoExportExcelCheckDocs, which fills a template
 * workbook from a DynamicTableResponse of column definitions and of rows keyed by column field.
 * The company-wide export first builds that table itself from the rows of a PostgreSQL function.
 * DownloadMultiFile reads each document from the storage configured for its folder and streams it
 * into one zip held in memory. The two GenarateJson helpers produce compact JSON lists of
 * code/name/value entries, either from a document name or from an existing list plus a sample
 * configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Persistence.Helpers;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.DtoQueues;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Npgsql;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Xuất Excel V2
        /// </summary>
        public async Task<MemoryStream> ExportExcelCheckDocsAllV2(UserClaims userClaims)
        {
            var ms = new MemoryStream();
            string path = "";
            try
            {
                // Every closed top-level archive of the company must have IsArc set to true. One
                // archive with IsArc false or null stops the export with a 400. A company with no
                // closed top-level archives passes this check and the export goes on.
                var checkA = await _archivesRepository.All(true).Where(e => e.IsChildren != true && e.CompanyId == userClaims.companyId && e.Status == ApiEnums.EntityStatus.Closed).ToListAsync();
                var checkB = checkA.Where(e => !e.IsArc.GetValueOrDefault()).FirstOrDefault();
                if (checkB != null)
                {
                    _logger.LogError("Chưa đủ hồ sơ để xuất dữ liệu");
                    throw new CommonException("Chưa đủ hồ sơ để xuất dữ liệu", 400);
                }

                // The template is read from the web root plus the configured templates folder.
                // path is declared outside the try block so the generic catch can log it.
                var fileName = "DocsRenderingExport.xlsx";
                string folderName = _configuration["AppSettings:templates"];
                string webRootPath = _hostingEnvironment.WebRootPath;
                string newPath = webRootPath + folderName;
                string fullPath = Path.Combine(newPath, fileName);
                path = fullPath;

                // Query raw data từ get_leaf_nodes_v3
                var connectionString = _configuration["ConnectionStrings:DefaultConnection"];
                // The table is filled row by row below. Columns come only from the first database
                // row, while every row adds a dictionary keyed by field code.
                var request = new DynamicTableResponse
                {
                    Columns = new List<ColumnDefinition>(),
                    Rows = new List<Dictionary<string, object>>()
                };

                using (var conn = new Npgsql.NpgsqlConnection(connectionString))
                {
                    conn.Open();
                    // Rows of the function are read by position: column 2 holds the profile field
                    // JSON, column 4 the document field JSON and column 5 the stored file path.
                    // Other columns are not read.
                    using (var cmd = new Npgsql.NpgsqlCommand("SELECT * FROM get_leaf_nodes_v3(null,null, @p1)", conn))
                    {
                        cmd.Parameters.AddWithValue("p1", userClaims.companyId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // hasColumns becomes true as soon as any row is read, and checkColumns
                            // is set at the end of that first row, so headers are collected once.
                            // Fields that appear only in later rows get values in their
                            // dictionaries but no column, so they are not written to the sheet.
                            bool hasColumns = false;
                            bool checkColumns = false;
                            while (reader.Read())
                            {
                                var rowData = new Dictionary<string, object>();
                                var profileContent = reader.IsDBNull(2) ? null : reader.GetString(2);
                                var docContent = reader.IsDBNull(4) ? null : reader.GetString(4);
                                var pathf = reader.IsDBNull(5) ? null : reader.GetString(5);
                                hasColumns = true;

                                // Xử lý Profile columns và data
                                if (profileContent != null)
                                {
                                    // Child values are written before the parent's own value, so
                                    // if a child shares its parent's code the parent wins: parent
                                    // A="x" with child A="y" leaves rowData["A"]="x". Columns are
                                    // added only for top-level codes, so a child value reaches the
                                    // sheet only when some top-level field has the same code.
                                    var profileFields = JsonConvert.DeserializeObject<List<Fields>>(profileContent);
                                    foreach (var pf in profileFields)
                                    {
                                        if (pf.Children != null && pf.Children.Count > 0)
                                        {
                                            foreach (var cpf in pf.Children)
                                            {
                                                rowData[cpf.Code] = cpf.Value;
                                            }
                                        }
                                        rowData[pf.Code] = pf.Value;

                                        if (!checkColumns && hasColumns)
                                        {
                                            request.Columns.Add(new ColumnDefinition { Field = pf.Code, Header = pf.Name, Sortable = false, Filterable = false, IsHide = false, IsExport = true, IsChange = false });
                                        }
                                    }
                                }

                                // Xử lý Document columns và data
                                if (docContent != null)
                                {
                                    // Document fields follow the same rules as profile fields. A
                                    // document code equal to a profile code overwrites the profile
                                    // value in this row, and on the first row it also adds a
                                    // second column with the same field.
                                    var ContentObjectTL = JsonConvert.DeserializeObject<List<Fields>>(docContent);
                                    foreach (var it in ContentObjectTL)
                                    {
                                        if (it.Children != null && it.Children.Count > 0)
                                        {
                                            foreach (var cit in it.Children)
                                            {
                                                rowData[cit.Code] = cit.Value;
                                            }
                                        }
                                        rowData[it.Code] = it.Value;
                                        if (!checkColumns && hasColumns)
                                        {
                                            request.Columns.Add(new ColumnDefinition { Field = it.Code, Header = it.Name, Sortable = false, Filterable = false, IsHide = false, IsExport = true, IsChange = false });
                                        }
                                    }
                                    hasColumns = true;
                                }


                                // Path and FileName are appended after the JSON-derived columns,
                                // so they are the last two headers. Path is flagged hidden but
                                // still exported, and every collected column is written to the
                                // sheet.
                                if (!checkColumns && hasColumns)
                                {
                                    request.Columns.Add(new ColumnDefinition { Field = "Path", Header = "Đường dẫn", Sortable = false, Filterable = false, IsHide = true, IsExport = true, IsChange = false });
                                    request.Columns.Add(new ColumnDefinition { Field = "FileName", Header = "Tên file", Sortable = false, Filterable = false, IsHide = false, IsExport = true, IsChange = false });
                                }

                                rowData["Path"] = pathf;
                                // FileName is the last segment of the stored path, so
                                // "a/b/report.pdf" gives "report.pdf". A null or empty path gives
                                // an empty string.
                                rowData["FileName"] = !string.IsNullOrEmpty(pathf) ? Path.GetFileName(pathf) : "";
                                request.Rows.Add(rowData);
                                if (hasColumns) checkColumns = true;
                            }
                        }
                    }
                }

                // On sheet 0 of the template, the headers go at row index 1 (the second row),
                // which leaves the first row to the template, and the data starts at row index 2.
                ms = DoExportExcelCheckDocs(path, 0, 1, request);
                return ms;
            }
            catch (CommonException)
            {
                // The 400 from the archive check is rethrown unchanged so the generic handler
                // below does not turn it into a 500.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown as a generic 500 carrying the template
                // path.
                _logger.LogInformation("Path Template: {0}", path);
                _logger.LogError("Error in ExportExcelCheckDocsAllV2: {0}", ex.Message);
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Writes the caller's grid (GetHeader/GetValue) into the export template, without the
        /// columns not marked for export.
        /// </summary>
        public async Task<MemoryStream> ExportExcelCheckDocs(DynamicTableResponse request, int id, int idt)
        {
            var path = Path.Combine(_hostingEnvironment.WebRootPath + _configuration["AppSettings:templates"], "DocsRenderingExport.xlsx");
            try
            {
                // Only columns marked IsExport are kept, in their original order, so a column
                // flagged hidden still appears if it is flagged for export. A null column or row
                // list becomes empty, which gives a header row with no cells or a sheet with
                // headers only.
                request.Columns = (request.Columns ?? new List<ColumnDefinition>()).Where(c => c.IsExport).ToList();
                request.Rows ??= new List<Dictionary<string, object>>();
                // Any failure here, including a missing template, is logged and reported to the
                // caller as a 500.
                return DoExportExcelCheckDocs(path, 0, 1, request);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in ExportExcelCheckDocs: {0}", ex.Message);
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Writes one header row at rowstart and one row per data entry beneath it. data.Columns
        /// sets both the order of the cells and the keys looked up in each row dictionary.
        /// CreateRow replaces any template rows at those indices, and all values are written as
        /// text.
        /// </summary>
        private static MemoryStream DoExportExcelCheckDocs(string templatePath, int sheetNumber, int rowstart, DynamicTableResponse data)
        {
            try
            {
                // The template is opened for reading only. The filled workbook is written to a new
                // stream, so the file on disk is not changed.
                FileStream file = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
                XSSFWorkbook wb = new XSSFWorkbook(file, false);
                ISheet worksheet = wb.GetSheetAt(sheetNumber);
                if (worksheet != null)
                {
                    // One left-aligned, thin-bordered style is shared by every written cell
                    // instead of creating one style per cell.
                    ICellStyle cellStyle = wb.CreateCellStyle();
                    cellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;
                    cellStyle.BorderBottom = NPOI.SS.UserModel.BorderStyle.Thin;
                    cellStyle.BorderLeft = NPOI.SS.UserModel.BorderStyle.Thin;
                    cellStyle.BorderRight = NPOI.SS.UserModel.BorderStyle.Thin;
                    cellStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Thin;
                    XSSFRow rowH = (XSSFRow)worksheet.CreateRow(rowstart);
                    int headerColIndex = 0;
                    // Header cells follow the order of data.Columns from column index 0 and show
                    // each column's Header text.
                    foreach (var h in data.Columns)
                    {
                        rowH.CreateCell(headerColIndex).CellStyle = cellStyle;
                        rowH.GetCell(headerColIndex).SetCellValue(h.Header);
                        headerColIndex++;
                    }
                    for (int i = 0; i < data.Rows.Count; i++)
                    {
                        var row = data.Rows[i];
                        // rowstart goes up by one after each data row, so rowstart + 1 moves down
                        // the sheet. With rowstart 1, data rows 0, 1 and 2 land at sheet indices
                        // 2, 3 and 4.
                        XSSFRow excelrow = (XSSFRow)worksheet.CreateRow(rowstart + 1);
                        int colIndex = 0;

                        foreach (var col in data.Columns)
                        {
                            excelrow.CreateCell(colIndex).CellStyle = cellStyle;
                            // A missing key or a null value gives an empty cell. Otherwise the
                            // value's ToString() is used, with each carriage return, line feed and
                            // tab replaced by a space, so "a\r\nb" becomes "a  b" with two spaces.
                            if (row.ContainsKey(col.Field) && row[col.Field] != null)
                            {
                                string cleanValue = Regex.Replace(row[col.Field].ToString(), @"[\r\n\t]", " ");
                                excelrow.GetCell(colIndex).SetCellValue(cleanValue);
                            }
                            else
                            {
                                excelrow.GetCell(colIndex).SetCellValue("");
                            }
                            colIndex++;
                        }
                        rowstart++;
                    }
                }
                // Recalculation is forced so any formulas kept from the template are recomputed
                // when the file is opened.
                worksheet.ForceFormulaRecalculation = true;
                var memory = new MemoryStream();
                wb.Write(memory, false);
                return memory;
            }
            catch (Exception e)
            {
                // Callers get a plain Exception that carries only the original message, and both
                // public callers turn it into a 500.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Sends one fixed success notification for user 1 through the producer. A failure is not
        /// thrown: it is reported in the response's meta as a 500 with the exception message.
        /// </summary>
        public async Task<DefaultResponse> TestSendNoti()
        {
            var def = new DefaultResponse();
            try
            {
                DtoNotificationDocumentQueue messageMail = new DtoNotificationDocumentQueue
                {
                    UserId = 1,
                    Status = "success",
                    Message = $"Nhận dạng file non.pdf thành công!",
                };

                await _producer.SendDocumentNotification(messageMail);
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, $"Có lỗi xảy ra: {ex.Message}");
            }
            return def;
        }

        /// <summary>
        /// Builds one zip in memory with one entry per listed document, in list order, each entry
        /// named after the document's FileName. The archive is created with leaveOpen so outStream
        /// can still be read after the archive is disposed. Disposing the archive writes the zip's
        /// central directory, so ToArray must run only after the using block ends.
        /// </summary>
        public async Task<DownloadFileS3Respone> DownloadMultiFile(UserClaims userClaims, List<Document> documents)
        {
            var res = new DownloadFileS3Respone();
            try
            {
                using var outStream = new MemoryStream();
                using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                {
                    foreach (var item in documents)
                    {
                        // Path-style addressing puts the bucket in the URL path instead of the
                        // host name, which S3-compatible endpoints given by address need. Each
                        // file is read from the storage of its folder's type.
                        var s3Config = GetS3ConfigOfFolder(userClaims, item.FolderId);
                        var config = new AmazonS3Config
                        {
                            ServiceURL = s3Config.EndPoint,
                            ForcePathStyle = true,
                        };
                        // The client, the object response and the entry stream are disposed at the
                        // end of each loop pass, so only one download is open at a time.
                        using var client = new AmazonS3Client(s3Config.AccessKey, s3Config.SecretKey, config);
                        // Initiate the request to get the object
                        var downloadRequest = new GetObjectRequest
                        {
                            BucketName = s3Config.BucketName,
                            Key = item.Path
                        };
                        using GetObjectResponse response = await client.GetObjectAsync(downloadRequest);
                        using Stream responseStream = response.ResponseStream;
                        // Two documents with the same FileName produce two entries with the same
                        // name in the zip.
                        var demoFile = archive.CreateEntry(item.FileName, CompressionLevel.Optimal);
                        using Stream entryStream = demoFile.Open();
                        await responseStream.CopyToAsync(entryStream);
                    }
                }
                // The download name uses local time down to milliseconds, a 17-digit stamp in the
                // form data-yyyyMMddHHmmssfff.zip.
                res.Bytes = outStream.ToArray();
                res.FileName = $"data-{DateTime.Now.ToString("yyyyMMddHHmmssfff")}.zip";
                res.ContentType = "application/zip";
            }
            catch (AmazonS3Exception)
            {
                // Only storage errors become a 400. Any other failure goes up to the caller
                // unchanged.
                throw new CommonException("Tải xuống dữ liệu không thành công!", StatusCodes.Status400BadRequest);
            }
            return res;
        }

        /// <summary>
        /// Sends one audit entry in the background and returns at once. The caller cannot await it,
        /// and any failure while building or sending the entry is discarded. CreatedAt and
        /// UpdatedAt are read from the local clock separately, so they can differ slightly.
        /// </summary>
        public void LogAction(long userId, string userName, int companyId, string title, ApiEnums.Action action, int actionStatus)
        {
            // The request is read here: the task below may run after the response has started.
            var ipAddress = GetClientIpAddress();
            // Task.Run detaches the send from the request. The lambda uses only the method's
            // parameters, the IP read above and the producer.
            Task.Run(async () =>
            {
                try
                {
                    var log = new DtoNotificationLogActionQueue
                    {
                        Id = Guid.NewGuid(),
                        ActionName = title,
                        ActionType = action,
                        ActionStatus = actionStatus,
                        Status = ApiEnums.EntityStatus.Active,
                        IpAddress = ipAddress,
                        CreatedById = userId,
                        CreatedBy = userName,
                        CompanyId = companyId,
                        CreatedAt = DateTime.Now,
                        UpdatedById = userId,
                        UpdatedBy = userName,
                        UpdatedAt = DateTime.Now
                    };
                    await _producer.SendLogSystem(log);
                }
                catch (Exception)
                {
                    // ignored
                }
            });
        }
        /// <summary>
        /// Picks the client address in order of precedence: the first entry of X-Forwarded-For,
        /// then X-Real-IP, then the connection's remote address mapped to IPv4. With no current
        /// HTTP context it returns an empty string.
        /// </summary>
        private string GetClientIpAddress()
        {
            var context = _contextAccessor.HttpContext;
            if (context == null) return string.Empty;
            // 1. Try X-Forwarded-For (Standard for Proxies/Load Balancers)
            // It can contain multiple IPs: "client, proxy1, proxy2"
            var forwardedFor = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(forwardedFor))
            {
                // Take the first IP in the list (the client IP)
                var clientIp = forwardedFor.Split(',')
                    .Select(s => s.Trim())
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(clientIp)) return clientIp;
            }
            // 2. Try X-Real-IP (Common in Nginx)
            var realIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(realIp)) return realIp;
            // 3. Fallback to RemoteIpAddress (Direct connection)
            return context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty;
        }
        /// <summary>
        /// Builds the default three-entry list for a document from its file name: MaDDTL holds the
        /// name without extension, STT the part after the last hyphen, and sotrang starts at "0".
        /// For example, "HS01-005.pdf" gives MaDDTL "HS01-005" and STT "005". "HS01-Bia.pdf" and
        /// "HS01-MLTL.pdf" both give STT "000", and a name with no hyphen puts the whole name in
        /// STT.
        /// </summary>
        private string GenarateJsonGeneraldata(string docName)
        {
            // Lấy phần tên sau số cuối dấu '-'
            var nameWithoutExtension = Path.GetFileNameWithoutExtension(docName);
            var lastPart = !string.IsNullOrEmpty(nameWithoutExtension)
                ? nameWithoutExtension.Split('-').Last()
                : string.Empty;
            var generaldata = new List<GeneralData>();
            var generalobject = new GeneralData();
            var generalobject2 = new GeneralData();
            var generalobject3 = new GeneralData();
            if (lastPart == "Bia" || lastPart == "MLTL")
            {
                generalobject.Code = "STT";
                generalobject.Value = "000";
                generalobject.Name = "STT";
                generalobject.Required = true;
            }
            else
            {
                generalobject.Code = "STT";
                generalobject.Value = lastPart;
                generalobject.Name = "STT";
                generalobject.Required = true;
            }

            generalobject2.Code = "sotrang";
            generalobject2.Value = "0";
            generalobject2.Name = "Số trang";
            generalobject2.Required = true;

            generalobject3.Code = "MaDDTL";
            generalobject3.Value = Path.GetFileNameWithoutExtension(docName);
            generalobject3.Name = "Mã định danh tài liệu";
            generalobject3.Required = true;
            // Entries are added in the order MaDDTL, STT, sotrang, and the JSON keeps that order.
            generaldata.Add(generalobject3);
            generaldata.Add(generalobject);
            generaldata.Add(generalobject2);
            return System.Text.Json.JsonSerializer.Serialize(generaldata, new JsonSerializerOptions()
            {
                WriteIndented = false,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        /// <summary>
        /// Returns the general-data JSON for a record. If jsonContent already holds entries, only
        /// the page and file counts in it are refreshed. Otherwise a new list is built from
        /// sampleConfig with one entry per item, and each item's Source decides how its value is
        /// filled. folderName is parsed for codes and numbers, and folderClId scopes the document
        /// and storage-unit lookups.
        /// </summary>
        private async Task<string> GenarateJsonDataArc(string folderName, long numberPage, int numberFile, string jsonContent, List<SampleConfigItemDocument?> sampleConfig, int? folderClId)
        {
            var generaldata = new List<GeneralData>();
            if (!string.IsNullOrEmpty(jsonContent))
                generaldata = JsonConvert.DeserializeObject<List<GeneralData>>(jsonContent);
            // Null, empty, "[]" or "null" content all lead to building from the configuration. If
            // sampleConfig is also null, the result is "[]".
            if (generaldata == null || generaldata.Count == 0)
                generaldata = new List<GeneralData>();

            if (generaldata.Count == 0)
            {
                if (sampleConfig != null)
                {
                    foreach (var item in sampleConfig)
                    {
                        var generalobject = new GeneralData();
                        generalobject.Code = item.Code;
                        generalobject.Value = "";
                        generalobject.Name = item.Name;
                        generalobject.Required = item.Required;
                        // Sources 2 and 3 fill the value from the pattern in Note, using codes
                        // parsed out of folderName: read as a folder name for 2 and as a file name
                        // for 3.
                        if (item.Source == 2)
                        {
                            var maValues = FileNameHelper.ParseFolderName(folderName);
                            generalobject.Value = FileNameHelper.GenerateFromPattern(maValues, item.Note ?? "");
                        }
                        else if (item.Source == 3)
                        {
                            var maValues = FileNameHelper.ParseFileName(folderName);
                            generalobject.Value = FileNameHelper.GenerateFromPattern(maValues, item.Note ?? "");
                        }
                        else if (item.Source == 4)
                        {
                            // Source 4 copies a value from the document in folder folderClId whose
                            // OrderNumber equals the last number in folderName. A missing folder
                            // id, number, document, JSON content or Note text gives an empty
                            // value. Any exception is logged and also gives an empty value, so one
                            // failed lookup does not stop the remaining items.
                            try
                            {
                                if (folderClId == null)
                                {
                                    generalobject.Value = string.Empty;
                                }
                                else
                                {
                                    var lastNumber = FileNameHelper.ExtractLastNumberFromFileName(folderName);
                                    if (lastNumber == null)
                                    {
                                        generalobject.Value = string.Empty;
                                    }
                                    else
                                    {
                                        var mappedDocument = await _entityRepo.All(true)
                                            .Where(d => d.FolderId == folderClId && d.OrderNumber == lastNumber)
                                            .FirstOrDefaultAsync();
                                        if (mappedDocument == null || string.IsNullOrEmpty(mappedDocument.JsonContent))
                                        {
                                            generalobject.Value = string.Empty;
                                        }
                                        else
                                        {
                                            var firstTextFromNote = NoteHelper.GetFirstTextFromNote(item.Note);
                                            if (string.IsNullOrEmpty(firstTextFromNote))
                                            {
                                                generalobject.Value = string.Empty;
                                            }
                                            else
                                            {
                                                generalobject.Value = JsonContentHelper.GetMatchingValueFromJsonContent(jsonContent, mappedDocument.JsonContent, firstTextFromNote);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, $"Lỗi mapping document cho Code=4");
                                generalobject.Value = string.Empty;
                            }
                        }
                        else if (item.Source == 5)
                        {
                            try
                            {
                                if (folderClId == null)
                                {
                                    generalobject.Value = string.Empty;
                                }
                                else
                                {
                                    // Source 5 reads the storage unit of archive folderClId with
                                    // the latest CreatedAt. The trimmed Note names the field to
                                    // copy. An unknown label or a missing unit gives an empty
                                    // value, and errors are logged and give an empty value as in
                                    // Source 4.
                                    var storageUnit = await _storageUnitRepository.All(true)
                                        .Where(su => su.ArchiveId == folderClId)
                                        .OrderByDescending(su => su.CreatedAt)
                                        .FirstOrDefaultAsync();
                                    if (storageUnit != null)
                                    {
                                        switch ((item.Note ?? string.Empty).Trim())
                                        {
                                            case "ĐVBQ số":
                                                generalobject.Value = storageUnit.Number ?? string.Empty;
                                                break;
                                            case "Tên ĐVBQ":
                                                generalobject.Value = storageUnit.Name ?? string.Empty;
                                                break;
                                            case "Tên phông":
                                                // Both fond labels look up the fond by the unit's
                                                // ArchivalFondId, and a missing fond gives an empty
                                                // value.
                                                var archivalFond = await _context.Set<ArchivalFond>()
                                                    .Where(af => af.Id == storageUnit.ArchivalFondId)
                                                    .FirstOrDefaultAsync();
                                                generalobject.Value = archivalFond?.FondName ?? string.Empty;
                                                break;
                                            case "Phông số":
                                                var archivalFondForNumber = await _archivalFondRepository.All(true)
                                                    .Where(af => af.Id == storageUnit.ArchivalFondId)
                                                    .FirstOrDefaultAsync();
                                                generalobject.Value = archivalFondForNumber?.FondNumber ?? string.Empty;
                                                break;
                                            case "Khóa năm":
                                                generalobject.Value = storageUnit.Term ?? string.Empty;
                                                break;
                                            case "Thời hạn bảo quản":
                                                generalobject.Value = storageUnit.StoragePeriod ?? string.Empty;
                                                break;
                                            case "Tổng số trang":
                                                // A missing total becomes "0" rather than empty, and
                                                // the dates below are written as yyyy-MM-dd.
                                                generalobject.Value = storageUnit.TotalPages.GetValueOrDefault().ToString();
                                                break;
                                            case "Tổng số tài liệu":
                                                generalobject.Value = storageUnit.TotalDocuments.GetValueOrDefault().ToString();
                                                break;
                                            case "Ngày bắt đầu":
                                                generalobject.Value = storageUnit.StartDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                                                break;
                                            case "Ngày kết thúc":
                                                generalobject.Value = storageUnit.EndDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                                                break;
                                            case "Mục lục số":
                                                generalobject.Value = storageUnit.IndexNumber ?? string.Empty;
                                                break;
                                            case "Hộp số":
                                                generalobject.Value = storageUnit.BoxNumber ?? string.Empty;
                                                break;
                                            default:
                                                generalobject.Value = string.Empty;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        generalobject.Value = string.Empty;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, $"Lỗi lấy dữ liệu StorageUnit cho Code=5");
                                generalobject.Value = string.Empty;
                            }
                        }
                        else
                        {
                            // For any other Source only these count codes get a value, and every
                            // other item keeps the empty value set above.
                            if (item.Code == "sotrang" || item.Code == "TSTTHS")
                            {
                                generalobject.Value = numberPage.ToString() ?? "";
                            }
                            if (item.Code == "TSTL")
                            {
                                generalobject.Value = numberFile.ToString() ?? "";
                            }
                        }

                        generaldata.Add(generalobject);
                    }
                }
            }
            else
            {
                // Existing entries keep their values except the count fields. Here "ST" is also
                // treated as a page count, which the build branch does not do. With numberPage 12
                // and numberFile 3, sotrang becomes "12" and TSTL becomes "3".
                foreach (var item in generaldata)
                {
                    if (item.Code == "sotrang" || item.Code == "TSTTHS" || item.Code == "ST")
                    {
                        item.Value = numberPage.ToString() ?? "";
                    }
                    if (item.Code == "TSTL")
                    {
                        item.Value = numberFile.ToString() ?? "";
                    }
                }
            }

            // Serialized the same way as in GenarateJsonGeneraldata: on one line and without
            // escaping non-ASCII letters.
            string JsonGeneraldata = System.Text.Json.JsonSerializer.Serialize(generaldata, new JsonSerializerOptions()
            {
                WriteIndented = false,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            return JsonGeneraldata;
        }
    }
}

/*
 * Builds an Excel export from OCR results. It selects documents either by completion, optional
 * sample config id and creation-date window, or by folder in OrderNumber order. Each document's
 * JSON field list is flattened into a header list, taken from the first document only, and one
 * flat list of values. It then resolves a template file inside the configured templates folder and
 * passes everything to ExportExcelDocumentRenderingExcel. Any failure is logged and rethrown as a
 * generic 500 CommonException.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues;
using MassTransit;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using Microsoft.EntityFrameworkCore;
using static NPOI.HSSF.Util.HSSFColor;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService: IDocumentService
    {
        public async Task<MemoryStream> DocumentRenderingExcel(UserClaims userClaims, DocsRenderingExportRequest request)
        {
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                var query = _entityRepo.All(true);
                // FunctionType "1" picks completed documents by sample config and date range; any
                // other value, including null, picks the folder's documents without checking OCR
                // status.
                if ("1".Equals(request.FunctionType)) // xuất theo Id mẫu và thờigian sử lý
                {

                    var fromDate = request.FromDate?.Date;
                    // Example: an EndDate of 5 March at 14:00 becomes 5 March 23:59:59.9999999, so
                    // the strict greater-than test below still keeps documents from the whole end
                    // day.
                    var endDate = request.EndDate?.Date.AddDays(1).AddTicks(-1); // chuẩn hóa bao gồm cả cuối ngày
                    // Only the Kind is changed; the clock value stays the same, so the comparison
                    // runs against a value with neither UTC nor local marking.
                    fromDate = fromDate.HasValue ? DateTime.SpecifyKind(fromDate.Value, DateTimeKind.Unspecified) : null;
                    endDate = endDate.HasValue ? DateTime.SpecifyKind(endDate.Value, DateTimeKind.Unspecified) : null;
                    query = query
                    .Where(p => p.OcrStatus == StatusOcr.Completed
                                && (request.SampleConfigDocumentId == null || request.SampleConfigDocumentId == p.SampleConfigDocumentId)
                                && (fromDate == null || fromDate < p.CreatedAt)
                                && (endDate == null || endDate > p.CreatedAt));

                }
                else
                {
                    query = query.Where(p => p.FolderId == request.FolderId).OrderBy(d => d.OrderNumber);
                }
                var aquery = query.ToList();
                var isOk = false;
                List<string> ListFieldHeader = new List<string>();
                List<object> ListField = new List<object>();
                foreach (var item in query)
                {
                    if (item.JsonContent is not null)
                    {
                        var portion = JsonConvert.DeserializeObject<List<Fields>>(item.JsonContent);
                        foreach (var Jo in portion)
                        {
                            var key = Jo.Name.ToString();
                            // Values from every document go into one list in field order, so the
                            // export relies on each document's position matching these headers.
                            if (!isOk) // add header
                            {
                                ListFieldHeader.Add(key);
                            }
                            // check Type
                            if (Jo.Value is not null)
                            {
                                var value = Jo.Value;
                                // Type 2 fields become "X" when the value equals the string
                                // "true", and an empty cell otherwise.
                                if (Jo.Type == 2)
                                {
                                    ListField.Add("true".Equals(value) ? "X" : "");
                                }
                                else
                                {
                                    ListField.Add(value);
                                }
                            }
                            else
                            {
                                // A null value still takes one slot, so later values don't shift
                                // into the wrong column.
                                ListField.Add("");
                            }
                        }
                    }
                    // This is set after each document, so only the first document's fields add
                    // headers.
                    isOk = true;
                }
                string relativePath = _configuration["AppSettings:templates"];
                var webRoot = _hostingEnvironment.WebRootPath;
                var fingerPath = webRoot + relativePath;
                // fingerPath is only empty when both parts are empty, and then the current
                // directory is used.
                var templateFolder = Path.GetFullPath(string.IsNullOrEmpty(fingerPath) ? "." : fingerPath);
                var filePath = Path.GetFullPath(Path.Combine(templateFolder, request.TemplateName));
                // Example: the folder "/app/wwwroot/templates" with the name "../x.xlsx" resolves
                // to "/app/wwwroot/x.xlsx" and fails this test. The trailing separator also
                // rejects a sibling folder such as "templates2".
                if (!filePath.StartsWith(Path.TrimEndingDirectorySeparator(templateFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new ArgumentException("Template name is outside the templates folder.", nameof(request.TemplateName));
                }
                memoryStream = ExportExcelDocumentRenderingExcel(filePath, ListFieldHeader, 0, 3, ListField, request.FolderName);

                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Kết xuất dữ liệu", Shared.Common.Enums.ApiEnums.Action.Export, 200);
                
                return memoryStream;
            }
            catch (Exception ex)
            {
                // This catch also takes the ArgumentException above, so a rejected template name
                // reaches the caller as the same 500 error.
                _logger.LogError("Error in DocumentRenderingExcel : ", ex.Message);
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, 500);
            }
        }
    }
}

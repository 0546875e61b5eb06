/*
 * Searches documents through an Elasticsearch endpoint, matches the hits against the database, and
 * fills Excel templates with document data. GetDataByElasticsearch calls the search API, keeps
 * only hits whose documents the caller may see, adds file, folder and type details, then narrows
 * the list in memory by extension, date range and sample configuration. DocumentRenderingExcel2
 * reads one folder's order numbers, chooses a template by export type, and hands them to
 * ExportExcelDocumentRenderingExcelNoHeaderV1. That method spreads the values across a fixed
 * number of columns per row. ExportExcelDocumentRenderingExcel writes a storage-address line and
 * numbered rows of grouped values. Both export helpers return a MemoryStream positioned at its
 * end.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.Interfaces.Helpers;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using NPOI.SS.Util;
using Serilog;
using System.Data;
using System.Drawing;
using Spire.Doc;
using Spire.Doc.Documents;
using Spire.Doc.Fields;
using NPOI.XSSF.UserModel;
using NPOI.HPSF;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using Microsoft.AspNetCore.Http.Features;
using System.Collections.Concurrent;
using Microsoft.Extensions.Primitives;
using NPOI.Util;
using Microsoft.IdentityModel.Tokens;


namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// hàm tìm kiếm qua elasticsearch
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="Query"></param>
        /// <returns></returns>
        public async Task<DefaultResponse> GetDataByElasticsearch(UserClaims userClaims, SearchQuery Query)
        {
            DefaultResponse def = new DefaultResponse();

            try
            {
                // Success is the default meta; it is replaced only on the 404 and 500 paths below.
                def.meta = new Meta(200, "Thành công!");
                var url = _configuration["AppSettings:urlGetElasticsearch"];
                // A null query is sent as an empty string.
                var searchQuery = Query.Query ?? "";

                // Gọi API Elasticsearch
                var response = await _apiClientService.GetSearchAsync<List<ElasticSearchRes>>(url!, userClaims.companyId, searchQuery, Query.Size);
                // A null or empty response returns 404 with an empty list before any database
                // query runs.
                if (response == null || !response.Any())
                {
                    def.meta = new Meta(404, "Không tìm thấy kết quả từ Elasticsearch.");
                    def.data = new List<ElasticSearchRes>();
                    return def;
                }

                // Distinct collapses repeated hits for the same document into one id for the
                // database lookup; the hits themselves stay in the response list.
                var documentIds = response
                    .Where(r => r.document_id > 0 && r.document_id <= int.MaxValue)
                    .Select(r => r.document_id)
                    .Distinct()
                    .ToList();

                // Role level 1 may see documents of any company, while other users see only their
                // own companyId. Hits pointing to documents outside this set are removed later
                // because they are absent from docDict.
                var lstDoc = await _entityRepo
                    .All(true)
                    .Where(d =>
                        documentIds.Contains(d.Id) &&
                        (userClaims.roleLevel == 1 || d.CompanyId == userClaims.companyId))
                    .ToListAsync();

                var docDict = lstDoc.ToDictionary(d => d.Id);
                var enrichedResults = response
                   .Select(item =>
                   {
                       int docId = item.document_id;

                       // Hits with no matching allowed document become null and are removed by the
                       // Where below.
                       if (!docDict.TryGetValue(docId, out var doc)) return null;

                       item.sample_config_document_id = doc.SampleConfigDocumentId;
                       // GetExtension keeps the leading dot, so "report.pdf" gives ".pdf" and a
                       // null file name gives "". Query.Extension must therefore include the dot,
                       // and the match below is case-sensitive.
                       item.extension = System.IO.Path.GetExtension(doc.FileName ?? "");
                       item.create_at = doc.CreatedAt;
                       item.file_name = doc.FileName;
                       item.path = doc.Path;

                       // Each kept hit runs three further queries: its folder id, the Type of the
                       // archive whose Id equals that folder id, and the sample config id.
                       // FirstOrDefault yields the type's default when no archive row matches.
                       var parentid = _entityRepo.All(true).Where(d => d.Id == (int)doc.Id).Select(d => d.FolderId).FirstOrDefault();
                       var type = _archivesRepository.All(true).Where(a => a.Id == parentid).Select(a => a.Type).FirstOrDefault();
                       var sample = _entityRepo.All(true).Where(d => d.Id == (int)doc.Id).Select(d => d.SampleConfigDocumentId).FirstOrDefault();
                       item.HSid = parentid;
                       item.HSsample = sample;
                       item.Type = type;

                       return item;
                   })
                   .Where(x => x != null)
                   .ToList();

                // Each filter below runs on the enriched in-memory list, after the database step,
                // and only when its query value is set.
                if (!string.IsNullOrWhiteSpace(Query.Extension))
                {
                    enrichedResults = enrichedResults
                        .Where(x => x.extension == Query.Extension)
                        .ToList();
                }

                if (Query.DateStart.HasValue)
                {
                    // Only the date part is used, so any record created on the start day or later
                    // passes.
                    var fromDate = DateTime.SpecifyKind(Query.DateStart.Value.Date, DateTimeKind.Unspecified);
                    enrichedResults = enrichedResults
                        .Where(x => x.create_at >= fromDate)
                        .ToList();
                }

                if (Query.DateEnd.HasValue)
                {
                    // Next midnight minus one tick is the last instant of the end day, so the
                    // whole end day is included.
                    var toDate = DateTime.SpecifyKind(Query.DateEnd.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified);
                    enrichedResults = enrichedResults
                        .Where(x => x.create_at <= toDate)
                        .ToList();
                }

                if (Query.SampleConfigDocumentId.HasValue)
                {
                    // The cast to long? lets the stored id be compared with the nullable filter
                    // value.
                    enrichedResults = enrichedResults
                        .Where(x => (long?)x.sample_config_document_id == Query.SampleConfigDocumentId)
                        .ToList();
                }

                def.data = enrichedResults;
            }
            catch (Exception ex)
            {
                // On any error, data is left unset and the caller receives only the 500 meta.
                _logger.LogError("Error in GetDataByElasticsearch : ", ex.Message);
                def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return def;
        }

        public async Task<MemoryStream> DocumentRenderingExcel2(DocsRenderingExportRequest2 request)
        {
            MemoryStream ms = new MemoryStream();
            List<object> Body = new List<object>();
            try
            {
                // ToList runs the query first, so ordering by OrderNumber happens in memory and
                // only that number is kept.
                var documents = _entityRepo
                    .All(true)
                    .Where(p => p.FolderId == request.FolderId)
                    .ToList()
                    .OrderBy(d => d.OrderNumber)
                    .Select(d => new
                    {

                        value = d.OrderNumber
                    });
                Body = documents.Select(d => (object)d.value).ToList();

                // exportType 1 selects one template; any other value selects the other.
                string fileName = request.exportType == 1 ? "DocsRenderingExportChinhLy.xlsx" : "DocsRenderingExportChinhLyNgang.xlsx";
                string folderName = _configuration["AppSettings:templates"]!;
                string webRootPath = _hostingEnvironment.WebRootPath;
                // Plain concatenation is used here, so the templates setting must begin with a
                // path separator to form a valid folder path.
                string newPath = webRootPath + folderName;
                string fullPath = Path.Combine(newPath, fileName);
                // Sheet 0 is filled from zero-based row 5 with 10 values per row.
                ms = ExportExcelDocumentRenderingExcelNoHeaderV1(fullPath, 0, 5, 10, Body);
                return ms;
            }
            catch (Exception ex)
            {
                // Any failure is reported as a 500 CommonException.
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Export Excel Document Rendering Only Number
        /// </summary>
        /// <param name="templatePath"></param>
        /// <param name="sheetNumber"></param>
        /// <param name="rowstart"></param>
        /// <param name="columnCount"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static MemoryStream ExportExcelDocumentRenderingExcelNoHeaderV1(
            string templatePath,
            int sheetNumber,
            int rowstart,
            int columnCount,
            List<object> data
        )
        {
            // Mở file mẫu
            using var templateStream = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
            var workbook = new XSSFWorkbook(templateStream, false);

            var sheet = workbook.GetSheetAt(sheetNumber);
            var formulaEvaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();

            if (sheet == null)
            {
                throw new Exception("Sheet not found at index " + sheetNumber);
            }

            try
            {
                // Column styles are copied from the template row at rowstart. That row must exist
                // and hold a cell for every column, or this lookup fails.
                var styles = new List<ICellStyle?>();
                for (int col = 0; col < columnCount; col++)
                {
                    styles.Add(sheet.GetRow(rowstart).GetCell(col).CellStyle);
                }

                int dataCount = data.Count;
                int currentrow = rowstart;
                int index_number = 0;
                int stt = 1;

                // Values fill rows left to right. For example, 23 values with 10 columns give rows
                // 5, 6 and 7 holding 10, 10 and 3 cells. CreateRow replaces the template row at
                // rowstart with the first data row.
                while (index_number < dataCount)
                {

                    var row = sheet.CreateRow(currentrow) as XSSFRow;
                    for (int col = 0; col < columnCount && index_number < dataCount; col++)
                    {
                        var cell = row.CreateCell(col);
                        cell.CellStyle = styles[col]!;
                        // Each value is written as text, with null written as an empty string.
                        cell.SetCellValue(data[index_number++]?.ToString() ?? "");
                    }
                    currentrow++;
                    stt++;
                }

                // Marks formulas for recalculation so that template totals reflect the new rows
                // when the file is opened.
                sheet.ForceFormulaRecalculation = true;
                var ms = new MemoryStream();
                // The stream is left open and returned positioned at its end. Callers must rewind
                // it before reading.
                workbook.Write(ms, true);
                return ms;
            }
            catch (Exception)
            {
                throw;
            }
        }
        private static MemoryStream ExportExcelDocumentRenderingExcel(
            string templatePath,
            List<string> listheader,
            int sheetNumber,
            int rowstart,
            List<dynamic> data,
            string ForderName
        )
        {
            // Mở file mẫu
            using var templateStream = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
            var workbook = new XSSFWorkbook(templateStream, false);

            var sheet = workbook.GetSheetAt(sheetNumber);
            var formulaEvaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();

            if (sheet == null)
            {
                throw new Exception("Sheet not found at index " + sheetNumber);
            }

            try
            {
                // The style is read before row 2 is recreated so that the address line keeps the
                // template's formatting. If the template cell is missing, the new cell keeps its
                // default style.
                ICellStyle style = sheet.GetRow(2)?.GetCell(0)?.CellStyle!;
                var row2 = sheet.CreateRow(2) as XSSFRow;
                var cell2 = row2.CreateCell(0);
                cell2.SetCellValue("Địa chỉ bảo quản: " + ForderName);
                if (style != null)
                {
                    cell2.CellStyle = style;
                }


                int dataCount = data.Count;
                int listheaderCount = listheader.Count;
                // Data rows start two rows below rowstart, and the template styles are read from
                // that same row.
                int currentrow = rowstart + 2;
                int index_number = 0;
                int stt = 1;

                List<ICellStyle?> styles = new List<ICellStyle?>();
                // There are listheaderCount + 1 columns: column 0 holds the running number and
                // columns 1 to n hold the values.
                for (int col = 0; col <= listheaderCount; col++)
                {
                    styles.Add(sheet.GetRow(currentrow)?.GetCell(col)?.CellStyle);
                }

                // Nothing is written when there is no data or there are no headers.
                if (dataCount > 0 && index_number + listheaderCount > 0)
                {
                    // Only complete groups are written. For example, with 3 headers and 7 values,
                    // two rows use values 0 to 5 and the seventh value is not written.
                    while (index_number + listheaderCount <= dataCount)
                    {

                        var row = sheet.CreateRow(currentrow) as XSSFRow;
                        for (int col = 0; col <= listheaderCount; col++)
                        {
                            var cell = row.CreateCell(col);
                            // Styles can be null where the template row lacks a cell, in which
                            // case the new cell keeps its default style.
                            cell.CellStyle = styles[col];
                            if (col == 0)
                            {
                                cell.SetCellValue(stt);
                                continue;
                            }
                            // Because data is dynamic, the SetCellValue overload is chosen at run
                            // time from each value's actual type.
                            cell.SetCellValue(data[index_number++]);
                        }
                        currentrow++;
                        stt++;
                    }
                }

                sheet.ForceFormulaRecalculation = true;
                var ms = new MemoryStream();
                // As in the other export helper, the stream is returned positioned at its end.
                workbook.Write(ms, true);
                return ms;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}

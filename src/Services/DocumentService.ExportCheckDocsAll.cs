/*
 * Builds an Excel export for one folder by combining document-level attributes with one row per
 * leaf node returned by a PostgreSQL function. The folder's SOHOA document supplies name/value
 * pairs that become the first columns and are copied into every row. Each leaf record then adds
 * its own field values from a JSON column, plus its file path and file name. The finished column
 * list and rows go to DoExportExcelCheckDocs together with a template path built from
 * configuration and the web root. The resulting stream is returned, and errors are reported as
 * CommonException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// The id filters the archive, the document and the leaf-node query, and idt is passed only
        /// to the leaf-node function. Every query is also scoped to the caller's company from
        /// userClaims.
        /// </summary>
        public async Task<MemoryStream> ExportExcelCheckDocsAll(UserClaims userClaims, int id, int idt)
        {
            string xlxFileName = "", xlxPathTemplate= "";
            // This empty stream is returned only if the export call never replaces it, because
            // every failure path throws instead.
            MemoryStream memoryStream = new MemoryStream();
            
            try
            {
                // The archive lookup only decides whether the export may go ahead. If a matching
                // record with IsArc not true exists in the caller's company, a 400 is thrown
                // before any template or database work starts.
                Archive archive = await _archivesRepository.All(true).Where(e => e.Id == id && e.IsArc != true && e.CompanyId == userClaims.companyId).FirstOrDefaultAsync();
                if (archive != null)
                {
                    throw new CommonException("Chưa đủ hồ sơ để xuất dữ liệu", StatusCodes.Status400BadRequest);
                }
                xlxFileName = "DocsRenderingExport.xlsx";
                var tempalte = _configuration["AppSettings:templates"];
                var webRoot = _hostingEnvironment.WebRootPath;
                // Plain concatenation is used here, so the configured templates value must carry
                // its own leading separator to join correctly onto WebRootPath.
                var pathFile = webRoot + tempalte;
                var xlxFilePathTemplate = Path.Combine(pathFile, xlxFileName);
                xlxPathTemplate = xlxFilePathTemplate;
                string con = _configuration["ConnectionStrings:DefaultConnection"];
                var dynamicTable = new DynamicTableResponse
                {
                    Columns = new List<ColumnDefinition>(),
                    Rows = new List<Dictionary<string, object>>()
                };
                // Only the first SOHOA document found for the folder is used, and a second
                // matching document is ignored.
                Document document = _entityRepo.All(true).Where(p => p.FolderId == id && p.Type == ApiEnums.TypeDocument.SOHOA && p.CompanyId == userClaims.companyId).FirstOrDefault();
                Dictionary<string, object> rowAttr = new Dictionary<string, object>();
                if (document != null && !string.IsNullOrEmpty(document.JsonContent))
                {
                    var data = JsonConvert.DeserializeObject<List<GeneralData>>(document.JsonContent);

                    foreach (var f in data)
                    {
                        // If a name repeats in the JSON, the later value overwrites the earlier
                        // one in rowAttr, while the Any check below keeps a single column for it.
                        // For example, [{A,1},{A,2}] yields rowAttr A=2 and one column A.
                        rowAttr[f.Name] = f.Value;

                        if (!dynamicTable.Columns.Any(c => c.Field == f.Name))
                        {
                            dynamicTable.Columns.Add(new ColumnDefinition
                            {
                                Field = f.Name,
                                Header = f.Name,
                                Sortable = false,
                                Filterable = false,
                                IsHide = false,
                                IsExport = true,
                                IsChange = false
                            });
                        }
                    }
                }
                // This query bypasses the repositories and opens its own connection from the
                // configured connection string.
                using (var conn = new NpgsqlConnection(con))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("SELECT * FROM get_leaf_nodes_v2(@p1, @p2, @p3)", conn))
                    {
                        cmd.Parameters.AddWithValue("p1", id);
                        cmd.Parameters.AddWithValue("p2", idt);
                        cmd.Parameters.AddWithValue("p3", userClaims.companyId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            var isAddColums = false;
                            var isAddCommonColums = false;
                            var isAddFieldColums = false;
                            while (reader.Read())
                            {
                                var row = new Dictionary<string, object>();
                                // Each row starts with its own copy of the document attributes, so
                                // every exported line repeats them. Leaf fields written later with
                                // the same key replace those values.
                                foreach (var kv in rowAttr)
                                {
                                    row[kv.Key] = kv.Value;
                                }
                                // Ordinals 4 and 5 are read by position from the function's result
                                // set and must hold text or NULL for GetString to succeed.
                                string json = reader.IsDBNull(4) ? null : reader.GetString(4);
                                string path_file = reader.IsDBNull(5) ? null : reader.GetString(5);
                                isAddColums = true;
                                if (json != null)
                                {
                                    var getFields = JsonConvert.DeserializeObject<List<Fields>>(json);
                                    foreach (var f in getFields)
                                    {
                                        if(f.Children.Count > 0)
                                        {
                                            foreach (var c in f.Children)
                                            {
                                                // Child values are stored under their Code, but no
                                                // column is ever added for a child. They reach the
                                                // export only if a column with the same field
                                                // already exists.
                                                row[c.Code] = c.Value; // store actual field
                                            }
                                        }
                                        row[f.Code] = f.Value; // store actual field

                                        // add column only once
                                        if (!isAddFieldColums)
                                        {
                                            // Field columns come only from the first row whose
                                            // JSON is not null. Codes that first appear in later
                                            // rows still get values in the row dictionary but
                                            // never get a column.
                                            dynamicTable.Columns.Add(new ColumnDefinition
                                            {
                                                Field = f.Code,
                                                Header = f.Name,
                                                Sortable = false,
                                                Filterable = false,
                                                IsHide = false,
                                                IsExport = true,
                                                IsChange = false
                                            });
                                        }
                                    }
                                    isAddColums = true;
                                    isAddFieldColums = true;
                                    getFields = null;
                                }
                                // add column only once
                                if (!isAddCommonColums && isAddColums)
                                {
                                    // Because isAddColums is already true, Path and FileName are
                                    // added on the very first row. If that row has null JSON,
                                    // these two columns come before the field columns that a later
                                    // row adds.
                                    dynamicTable.Columns.Add(new ColumnDefinition
                                    {
                                        Field = "Path",
                                        Header = "Đường dẫn",
                                        Sortable = false,
                                        Filterable = false,
                                        IsHide = true,
                                        IsExport = true,
                                        IsChange = false
                                    });
                                    dynamicTable.Columns.Add(new ColumnDefinition
                                    {
                                        Field = "FileName",
                                        Header = "Tên file",
                                        Sortable = false,
                                        Filterable = false,
                                        IsHide = false,
                                        IsExport = true,
                                        IsChange = false
                                    });
                                }
                                row["Path"] = path_file;
                                // The FileName value is taken from the last segment of the path,
                                // so a path like a/b/scan.pdf gives scan.pdf. A null or empty path
                                // gives an empty string.
                                row["FileName"] = !string.IsNullOrEmpty(path_file) ? Path.GetFileName(path_file) : "";
                                dynamicTable.Rows.Add(row);
                                // Set after the first row, which stops the Path and FileName columns
                                // from being added again.
                                if (isAddColums) isAddCommonColums = true;
                            }
                        }
                    }
                }
                // When the function returns no rows, the table still holds the document columns
                // and is exported with no data rows.
                memoryStream = DoExportExcelCheckDocs(xlxPathTemplate, 0, 1, dynamicTable);
            }
            catch (CommonException)
            {
                // CommonException is rethrown unchanged so the 400 from the archive check keeps
                // its status.
                throw;
            }
            catch (Exception ex)
            {
                // The template path is logged next to the error message, which helps when the
                // template file is the cause of the failure.
                _logger.LogInformation("Path Tempalte: {0}", xlxPathTemplate);
                _logger.LogError("Error in ExportExcelCheckDocs : {0}", ex.Message);
                // Any other failure reaches the caller as a 500. The cause is kept only in the log.
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, StatusCodes.Status500InternalServerError);
            }
            // The returned stream is the one produced by DoExportExcelCheckDocs, so its read
            // position is whatever that method left it at.
            return memoryStream;
        }
    }
}

/*
 * Sends documents to an outside OCR service and applies the results it posts back. Three
 * submission methods pick documents and settle the storage settings and webhook from `type`. Each
 * one checks the file extension, marks every sendable document PROCESSING and commits it. It then
 * passes a `DocumentModel` to `PostApiOcr`, whose `callback_url` ends in the document id. The two
 * callback handlers, `HanndleApiOcr` and `HanndleApiOcrCl`, load that document by id and store the
 * result paths. They set `OcrStatus` from the status string and, on success, read the result files
 * back through `DownLoadOcrFile` before one commit. `GetAllDocumnetByFolderId` is a separate paged
 * read through a PostgreSQL function.
 */
using AutoMapper;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Net.Http.Json;
using Newtonsoft.Json;
using System;
using System.Data;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.Helpers;
using Amazon.S3;
using Amazon.S3.Transfer;
using StatusOcr = ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr;
using StatusCheck = ALSAVAN.Shared.Common.Enums.ApiEnums.StatusCheck;
using TypeDocument = ALSAVAN.Shared.Common.Enums.ApiEnums.TypeDocument;
using EntityStatus = ALSAVAN.Shared.Common.Enums.ApiEnums.EntityStatus;
using Action = ALSAVAN.Shared.Common.Enums.ApiEnums.Action;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Returns one page of documents by calling the database function `get_list_documents_rec`
        /// and mapping each row by column position into a `Document`. The mapping depends on the
        /// function's column order. If a column moves, the wrong value lands in a property or
        /// `GetInt32`/`GetString` throws `InvalidCastException`. Columns 0, 10, 11 and 13 are read
        /// without an `IsDBNull` check, so a null in any of them throws instead of mapping to null.
        /// </summary>
        private async Task<List<Document>> GetAllDocumnetByFolderId(int folderId, int companyId, int idt, int page, int page_size)
        {
            // Filled row by row; it stays empty and is returned as is when the function yields no
            // rows.
            List<Document> listDocuments = new List<Document>();

            var connectionString = _configuration["ConnectionStrings:DefaultConnection"]!;
            // The `using` blocks close the connection, command and reader on return and on
            // exception alike.
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                // The five placeholders are passed positionally to the function: folder, company,
                // template, page number and page size, in that order.
                using (var cmd = new NpgsqlCommand("select * from public.get_list_documents_rec(@p1, @p2, @p3, @p4, @p5)", conn))
                {
                    // `AddWithValue` binds by the names `p1` to `p5`, which match the `@p1` to
                    // `@p5` placeholders in the command text.
                    cmd.Parameters.AddWithValue("p1", folderId);
                    cmd.Parameters.AddWithValue("p2", companyId);
                    cmd.Parameters.AddWithValue("p3", idt);
                    cmd.Parameters.AddWithValue("p4", page);
                    cmd.Parameters.AddWithValue("p5", page_size);

                    // `ExecuteReader` and `Read` are the synchronous calls, so this thread waits
                    // on the database for the whole read.
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Nullable columns go through `IsDBNull` first and map to null.
                            // Integer codes are cast straight to the enums, so a code with no
                            // named member still becomes that enum value without error.
                            var document = new Document
                            {
                                Id = reader.GetInt32(0),
                                FolderId = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                                FileName = reader.IsDBNull(2) ? null : reader.GetString(2),
                                Path = reader.IsDBNull(3) ? null : reader.GetString(3),
                                SampleConfigDocumentId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                                Size = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                                JsonContent = reader.IsDBNull(6) ? null : reader.GetString(6),
                                OcrStatus = reader.IsDBNull(9) ? null : (StatusOcr)reader.GetInt32(9),
                                Status = (EntityStatus)reader.GetInt32(10),
                                CreatedAt = reader.GetDateTime(11),
                                CompanyId = reader.GetInt32(13),
                                JsonGeneralData = reader.IsDBNull(18) ? null : reader.GetString(18),
                                CheckStatus = reader.IsDBNull(20) ? null : (StatusCheck)reader.GetInt32(20),
                                Type = reader.IsDBNull(24) ? null : (TypeDocument)reader.GetInt32(24),
                            };

                            listDocuments.Add(document);
                        }
                    }
                }
            }

            // One `Document` per row, in the order the function returned them.
            return listDocuments;
        }

        /// <summary>
        /// Submits every Digitized document of the user's company in folder `idf` for recognition
        /// with template `idt`; `idf` of 0 drops the folder condition and takes all folders of the
        /// company. Documents are taken only when `IsLast` is true or null. A `type` of 2 selects
        /// the `UrlWebhookCl` callback; every other value uses `UrlWebhook`. The response meta is
        /// 400, 500 or 404 on early exits, 200 once all requests are dispatched, and 500 with the
        /// exception text on any throw.
        /// </summary>
        public async Task<DefaultResponse> IdentificationFolderData(UserClaims userClaims, int idf, int idt, int type)
        {
            DefaultResponse def = new DefaultResponse();

            try
            {
                // The early returns inside the `try` leave the method before `LogAction`, so only
                // the 200 outcome and the exception outcome get an action log entry.
                if (userClaims is null)
                {
                    def.meta = new Meta(400, "Thông tin người dùng không hợp lệ");
                    return def;
                }

                // Values from the user's claims; they serve as fallbacks for fields the storage
                // configuration leaves null.
                var bucketName = userClaims.bucketName;
                var accessKey = userClaims.accessKey;
                var secretKey = userClaims.secretKey;
                var endpoint = userClaims.endpoint;

                // Lấy cấu hình S3 động theo type (1=S3, 2=CL)
                var configS3 = GetS3Config(userClaims, type);
                // A null configuration stops the method before any document is read or changed.
                if (configS3 is null)
                {
                    def.meta = new Meta(500, "Không thể lấy cấu hình S3");
                    return def;
                }

                // Each field is taken from the configuration when it is non-null and from the
                // claims otherwise. For example, a configuration with `BucketName` null and
                // `AccessKey` "k2", and claims holding bucket "b1", gives bucket "b1" and key
                // "k2".
                bucketName = configS3.BucketName ?? bucketName;
                accessKey = configS3.AccessKey ?? accessKey;
                secretKey = configS3.SecretKey ?? secretKey;
                endpoint = configS3.EndPoint ?? endpoint;

                // The callback base defaults to `UrlWebhook`; only `type` 2 swaps it for
                // `UrlWebhookCl`. That endpoint is the one whose callbacks reach the Cl handling.
                var urlWebhook = _configuration["AppSettings:UrlWebhook"];

                if (type == 2)
                {
                    urlWebhook = _configuration["AppSettings:UrlWebhookCl"];
                }

                // A missing or empty webhook base leaves no callback address for the OCR service,
                // so the method stops before changing any document.
                if (string.IsNullOrEmpty(urlWebhook))
                {
                    def.meta = new Meta(500, "Cấu hình webhook không hợp lệ");
                    return def;
                }

                // Lấy AllDocuments trong folder (nếu idf = 0 sẽ lấy tất cả folder theo tenant)
                var documents = await _entityRepo.FindAll()
                    .Where(t => ((idf == 0) || t.FolderId == idf) && t.CompanyId == userClaims.companyId && t.Type == TypeDocument.Digitized && (t.IsLast == true || t.IsLast == null)).ToListAsync();

                // For `type` 1, documents not yet SUCCESS take priority. For example, 5 documents
                // with 2 not SUCCESS send those 2, while 5 documents all SUCCESS send all 5 again.
                // The count can only be 0 here when the folder query itself found nothing.
                if (type == 1)
                {
                    // Lọc ra các document chưa OCR thành công (ưu tiên chưa SUCCESS)
                    var originalCount = documents.Count;
                    // `OcrStatus` null also counts as not SUCCESS, so never-recognised documents
                    // are kept.
                    var documentsNotSuccess = documents.Where(d => d != null && d.OcrStatus != StatusOcr.SUCCESS).ToList();

                    if (documentsNotSuccess.Count > 0)
                    {
                        // Có document chưa OCR thành công, chỉ xử lý những document đó
                        documents = documentsNotSuccess;
                        _logger.LogInformation($"Filtered documents: {originalCount} -> {documents.Count} documents chưa OCR thành công (type = 1, ưu tiên chưa SUCCESS)");
                    }
                    else
                    {
                        // Tất cả đều đã SUCCESS, OCR lại tất cả documents
                        _logger.LogInformation($"Processing {documents.Count} documents (type = 1, tất cả đều SUCCESS, OCR lại tất cả)");
                    }

                    // Reached with 0 only when the query returned no documents, since the filter
                    // above falls back to the full list when it empties.
                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                        return def;
                    }
                }
                else if (type == 2)
                {
                    // OCR chính xác: chỉ OCR các documents chưa OCR thành công
                    var originalCount = documents.Count;
                    // For `type` 2, SUCCESS documents are always dropped, with no fallback. For
                    // example, 5 documents all SUCCESS leave 0, which ends in the 404 below.
                    documents = documents.Where(d => d != null && d.OcrStatus != StatusOcr.SUCCESS).ToList();

                    _logger.LogInformation($"Filtered documents: {originalCount} -> {documents.Count} documents chưa OCR thành công (type = 2)");

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu chưa OCR thành công cần nhận dạng");
                        return def;
                    }
                }
                else
                {
                    // Any `type` other than 1 or 2 sends every selected document regardless of its
                    // status.
                    _logger.LogInformation($"Processing {documents.Count} documents (type = {type})");

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                        return def;
                    }
                }

                // Each document is handled and saved on its own. A throw part-way leaves the
                // documents already committed, and the requests already dispatched, as they are,
                // and the whole call answers 500.
                foreach (var item in documents)
                {
                    // The list comes from a query, so this guard is only relevant if nulls were
                    // ever present.
                    if (item is null) continue;

                    // Kiểm tra định dạng file
                    var fileExtension = string.IsNullOrEmpty(item.FileName)
                        ? string.Empty
                        : Path.GetExtension(item.FileName).ToLower();

                    // Recognisable file types: JPEG, PNG and PDF.
                    IList<string> AllowedFileExtensions = new List<string>
                    {
                        ".jpg", ".jpeg", ".png", ".pdf"
                    };

                    // Nếu file không đúng định dạng → chuyển sang trạng thái khác
                    if (!AllowedFileExtensions.Contains(fileExtension))
                    {
                        // A document with a disallowed extension is still tied to the template and
                        // reset to not checked, but it gets FILE_INVALID and is never sent to the
                        // OCR service.
                        item.SampleConfigDocumentId = idt;
                        item.OcrStatus = StatusOcr.FILE_INVALID;
                        item.CheckStatus = StatusCheck.NOTCHECK;
                        item.IsCheckFirst = false;
                        item.IsCheckSecond = false;
                        item.UpdatedBy = userClaims.fullName;
                        item.CompanyId = userClaims.companyId;

                        // In this method each invalid document is committed on the spot.
                        _entityRepo.Update(item);
                        await _unitOfWork.CommitChangesAsync();
                    }
                    else
                    {
                        // A document with no storage path is skipped before any field changes, so
                        // it keeps whatever status it had and is not sent.
                        if (string.IsNullOrEmpty(item.Path))
                        {
                            _logger.LogWarning($"Document {item.Id} không có đường dẫn file, bỏ qua");
                            continue;
                        }

                        // Cập nhật trạng thái document
                        item.SampleConfigDocumentId = idt;
                        // Resets both check flags and records who sent the document and when, so
                        // the document starts a fresh recognition cycle.
                        item.OcrStatus = StatusOcr.PROCESSING;
                        item.CheckStatus = StatusCheck.NOTCHECK;
                        item.IsCheckFirst = false;
                        item.IsCheckSecond = false;
                        item.UpdatedBy = userClaims.fullName;
                        item.UserOcr = userClaims.userId;
                        item.UserOcrBy = userClaims.fullName;
                        // `DateTime.Now` is the server's local time, not UTC.
                        item.OcrAt = DateTime.Now;
                        item.CompanyId = userClaims.companyId;

                        // The commit happens before the request is sent. The document therefore
                        // already shows PROCESSING when the OCR service's callback loads it by id
                        // and writes the result.
                        _entityRepo.Update(item);
                        await _unitOfWork.CommitChangesAsync();

                        // Gửi đến API OCR
                        var document = new DocumentModel
                        {
                            s3_path = "s3://" + bucketName + "/" + item.Path,
                            customer_id = userClaims.companyId,
                            config_template_id = idt,
                            callback_url = $"{urlWebhook}/{item.Id}",
                            access_key = accessKey,
                            secret_key = secretKey,
                            endpoint = endpoint,
                        };

                        PostApiOcr(document);
                    }
                }

                // A 200 here means requests were dispatched, not that recognition finished. The
                // results come later through the callback handlers.
                def.meta = new Meta(200, "Đang nhận dạng tài liệu!");
            }
            catch (Exception ex)
            {
                // The exception message is passed back to the caller inside the response meta.
                _logger.LogError(ex, "Lỗi khi nhận dạng tài liệu");
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            // Records the outcome code, 200 or 500, as an `IndentificationDocument` action for the
            // user and company.
            LogAction(userClaims?.userId ?? 0, userClaims?.fullName ?? "", userClaims?.companyId ?? 0, "Gửi nhận dạng tài liệu", Action.IndentificationDocument, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// Nhận dạng tất cả documents trong các folder
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="idfs"></param>
        /// <param name="idt">SampleConfigFile't id</param>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<DefaultResponse> IdentificationFoldersData(UserClaims userClaims, List<int> idfs, int idt, int type)
        {
            // Does the same as `IdentificationFolderData`, but for documents whose `FolderId` is
            // in `idfs`. A document without a folder is compared as -1, so it is taken only if
            // `idfs` holds -1, and an empty `idfs` selects nothing and ends in 404. Storage
            // settings, the webhook choice by `type` and the filtering by status match the
            // single-folder method.
            DefaultResponse def = new DefaultResponse();

            try
            {
                // As in the single-folder method, this and the later early returns skip the
                // `LogAction` call at the end.
                if (userClaims is null)
                {
                    def.meta = new Meta(400, "Thông tin người dùng không hợp lệ");
                    return def;
                }

                var bucketName = userClaims.bucketName;
                var accessKey = userClaims.accessKey;
                var secretKey = userClaims.secretKey;
                var endpoint = userClaims.endpoint;

                // Lấy cấu hình S3 động theo type (1=S3, 2=CL)
                var configS3 = GetS3Config(userClaims, type);
                // Without a storage configuration, nothing is read or changed.
                if (configS3 is null)
                {
                    def.meta = new Meta(500, "Không thể lấy cấu hình S3");
                    return def;
                }

                // Each configured field overrides the claim value only when it is non-null.
                bucketName = configS3.BucketName ?? bucketName;
                accessKey = configS3.AccessKey ?? accessKey;
                secretKey = configS3.SecretKey ?? secretKey;
                endpoint = configS3.EndPoint ?? endpoint;

                // `type` 2 uses `UrlWebhookCl`; all other values use `UrlWebhook`.
                var urlWebhook = _configuration["AppSettings:UrlWebhook"];

                if (type == 2)
                {
                    urlWebhook = _configuration["AppSettings:UrlWebhookCl"];
                }

                // An empty callback base stops the method before the documents are selected.
                if (string.IsNullOrEmpty(urlWebhook))
                {
                    def.meta = new Meta(500, "Cấu hình webhook không hợp lệ");
                    return def;
                }

                // Lấy AllDocuments trong foldersId của document có type là Digitized, loại trừ isLast == false
                var documents = await _entityRepo.FindAll(t => idfs.Contains(t.FolderId ?? -1) && t.CompanyId == userClaims.companyId && t.Type == TypeDocument.Digitized && (t.IsLast == true || t.IsLast == null)).ToListAsync();

                // Type 1 falls back to re-sending everything when all selected documents already
                // reached SUCCESS.
                if (type == 1)
                {
                    // Lọc ra các document chưa OCR thành công (ưu tiên chưa SUCCESS)
                    var originalCount = documents.Count;
                    var documentsNotSuccess = documents.Where(d => d != null && d.OcrStatus != StatusOcr.SUCCESS).ToList();

                    if (documentsNotSuccess.Count > 0)
                    {
                        // Có document chưa OCR thành công, chỉ xử lý những document đó
                        documents = documentsNotSuccess;
                        _logger.LogInformation($"Filtered documents: {originalCount} -> {documents.Count} documents chưa OCR thành công (type = 1, ưu tiên chưa SUCCESS)");
                    }
                    else
                    {
                        // Tất cả đều đã SUCCESS, OCR lại tất cả documents
                        _logger.LogInformation($"Processing {documents.Count} documents (type = 1, tất cả đều SUCCESS, OCR lại tất cả)");
                    }

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                        return def;
                    }
                }
                else if (type == 2)
                {
                    // OCR chính xác: chỉ OCR các documents chưa OCR thành công
                    var originalCount = documents.Count;
                    // Type 2 keeps only documents whose `OcrStatus` is not SUCCESS, null included.
                    documents = documents.Where(d => d != null && d.OcrStatus != StatusOcr.SUCCESS).ToList();

                    _logger.LogInformation($"Filtered documents: {originalCount} -> {documents.Count} documents chưa OCR thành công (type = 2)");

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu chưa OCR thành công cần nhận dạng");
                        return def;
                    }
                }
                else
                {
                    // Other `type` values keep the full selection.
                    _logger.LogInformation($"Processing {documents.Count} documents (type = {type})");

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                        return def;
                    }
                }

                // Documents are handled one at a time, and each sendable one is committed before
                // its request goes out.
                foreach (var item in documents)
                {
                    if (item is null) continue;

                    // Kiểm tra định dạng file
                    var fileExtension = string.IsNullOrEmpty(item.FileName)
                        ? string.Empty
                        : Path.GetExtension(item.FileName).ToLower();

                    IList<string> AllowedFileExtensions = new List<string>
                    {
                        ".jpg", ".jpeg", ".png", ".pdf"
                    };

                    // Nếu file không đúng định dạng → chuyển sang trạng thái khác
                    if (!AllowedFileExtensions.Contains(fileExtension))
                    {
                        // The invalid-file update here is registered with `Update` but not
                        // followed by its own `CommitChangesAsync`, unlike the single-folder
                        // method.
                        item.SampleConfigDocumentId = idt;
                        item.OcrStatus = StatusOcr.FILE_INVALID;
                        item.CheckStatus = StatusCheck.NOTCHECK;
                        item.IsCheckFirst = false;
                        item.IsCheckSecond = false;
                        item.UpdatedBy = userClaims.fullName;
                        item.CompanyId = userClaims.companyId;

                        _entityRepo.Update(item);
                    }
                    else
                    {
                        // A document without a path is left untouched and not sent.
                        if (string.IsNullOrEmpty(item.Path))
                        {
                            _logger.LogWarning($"Document {item.Id} không có đường dẫn file, bỏ qua");
                            continue;
                        }

                        // Cập nhật trạng thái document
                        item.SampleConfigDocumentId = idt;
                        // Marks the document PROCESSING and records the sender. The commit below
                        // comes before the request, so the callback sees this state.
                        item.OcrStatus = StatusOcr.PROCESSING;
                        item.CheckStatus = StatusCheck.NOTCHECK;
                        item.IsCheckFirst = false;
                        item.IsCheckSecond = false;
                        item.UpdatedBy = userClaims.fullName;
                        item.UserOcr = userClaims.userId;
                        item.UserOcrBy = userClaims.fullName;
                        item.OcrAt = DateTime.Now;
                        item.CompanyId = userClaims.companyId;

                        _entityRepo.Update(item);
                        await _unitOfWork.CommitChangesAsync();

                        // Gửi đến API OCR
                        var document = new DocumentModel
                        {
                            s3_path = "s3://" + bucketName + "/" + item.Path,
                            customer_id = userClaims.companyId,
                            config_template_id = idt,
                            callback_url = $"{urlWebhook}/{item.Id}",
                            access_key = accessKey,
                            secret_key = secretKey,
                            endpoint = endpoint,
                        };

                        // The callback address ends in this document's id, which `HanndleApiOcr`
                        // or `HanndleApiOcrCl` use to load it.
                        PostApiOcr(document);
                    }
                }

                // 200 means dispatched; results arrive through the callbacks.
                def.meta = new Meta(200, "Đang nhận dạng tài liệu!");
            }
            catch (Exception ex)
            {
                // The exception text goes back to the caller in the 500 meta.
                _logger.LogError(ex, "Lỗi khi nhận dạng tài liệu");
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            // Logged only for the 200 and exception outcomes.
            LogAction(userClaims?.userId ?? 0, userClaims?.fullName ?? "", userClaims?.companyId ?? 0, "Gửi nhận dạng tài liệu", Action.IndentificationDocument, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// Nhận dạng các document được user chọn
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="documents"></param>
        /// <param name="id">config_id</param>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<DefaultResponse> IdentificationData(UserClaims userClaims, List<Document> documents, int id, int type)
        {
            // Submits the documents the caller passes in, with `id` as the template, instead of
            // querying by folder. The entities are used and updated as given, with no reload, so
            // their current `OcrStatus`, `FileName` and `Path` decide the outcome. A null
            // `documents` list throws at the first `Count` and is answered with 500.
            DefaultResponse def = new DefaultResponse();

            try
            {
                // An invalid user ends the call with 400 before any document is touched.
                if (userClaims is null)
                {
                    def.meta = new Meta(400, "Thông tin người dùng không hợp lệ");
                    return def;
                }

                var bucketName = userClaims.bucketName;
                var accessKey = userClaims.accessKey;
                var secretKey = userClaims.secretKey;
                var endpoint = userClaims.endpoint;

                // Lấy cấu hình S3 động theo type (1=S3, 2=CL)
                var configS3 = GetS3Config(userClaims, type);
                // A null storage configuration ends the call with 500.
                if (configS3 is null)
                {
                    def.meta = new Meta(500, "Không thể lấy cấu hình S3");
                    return def;
                }

                // Configuration values win over claim values field by field; a null configuration
                // field keeps the claim value.
                bucketName = configS3.BucketName ?? bucketName;
                accessKey = configS3.AccessKey ?? accessKey;
                secretKey = configS3.SecretKey ?? secretKey;
                endpoint = configS3.EndPoint ?? endpoint;

                // The Cl callback address is used for `type` 2 only.
                var urlWebhook = _configuration["AppSettings:UrlWebhook"];

                if (type == 2)
                {
                    urlWebhook = _configuration["AppSettings:UrlWebhookCl"];
                }

                // Without a callback base no document is sent.
                if (string.IsNullOrEmpty(urlWebhook))
                {
                    def.meta = new Meta(500, "Cấu hình webhook không hợp lệ");
                    return def;
                }

                // Type 1 sends only not-yet-SUCCESS documents when there are any, otherwise the
                // whole list again. Null entries are dropped by the filter only when it takes
                // effect.
                if (type == 1)
                {
                    // Lọc ra các document chưa OCR thành công (ưu tiên chưa SUCCESS)
                    var originalCount = documents.Count;
                    var documentsNotSuccess = documents.Where(d => d != null && d.OcrStatus != StatusOcr.SUCCESS).ToList();

                    if (documentsNotSuccess.Count > 0)
                    {
                        // Có document chưa OCR thành công, chỉ xử lý những document đó
                        documents = documentsNotSuccess;
                        _logger.LogInformation($"Filtered documents: {originalCount} -> {documents.Count} documents chưa OCR thành công (type = 1, ưu tiên chưa SUCCESS)");
                    }
                    else
                    {
                        // Tất cả đều đã SUCCESS, OCR lại tất cả documents
                        _logger.LogInformation($"Processing {documents.Count} documents (type = 1, tất cả đều SUCCESS, OCR lại tất cả)");
                    }

                    // Zero here means the caller passed an empty list.
                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                        return def;
                    }
                }
                else if (type == 2)
                {
                    var originalCount = documents.Count;
                    // Type 2 drops every SUCCESS document and null entry. For example, a list of 3
                    // with 1 SUCCESS leaves 2.
                    documents = documents.Where(d => d != null && d.OcrStatus != StatusOcr.SUCCESS).ToList();
                    _logger.LogInformation($"Filtered documents: {originalCount} -> {documents.Count} documents chưa OCR thành công (type = 2)");

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu chưa OCR thành công cần nhận dạng");
                        return def;
                    }
                }
                else
                {
                    // Other `type` values process the list as passed.
                    _logger.LogInformation($"Processing {documents.Count} documents (type = {type})");

                    if (documents.Count == 0)
                    {
                        def.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                        return def;
                    }
                }

                // Null entries that reach here are skipped one by one.
                foreach (var item in documents)
                {
                    if (item is null) continue;

                    // Kiểm tra định dạng file
                    var fileExtension = string.IsNullOrEmpty(item.FileName)
                        ? string.Empty
                        : Path.GetExtension(item.FileName).ToLower();

                    IList<string> AllowedFileExtensions = new List<string>
                    {
                        ".jpg", ".jpeg", ".png", ".pdf"
                    };

                    // Nếu file không đúng định dạng → chuyển sang trạng thái khác
                    if (!AllowedFileExtensions.Contains(fileExtension))
                    {
                        // An invalid file type records the template and FILE_INVALID and is
                        // registered with `Update`, without a commit of its own here.
                        item.SampleConfigDocumentId = id;
                        item.OcrStatus = StatusOcr.FILE_INVALID;
                        item.CheckStatus = StatusCheck.NOTCHECK;
                        item.IsCheckFirst = false;
                        item.IsCheckSecond = false;
                        item.UpdatedBy = userClaims.fullName;
                        item.CompanyId = userClaims.companyId;

                        _entityRepo.Update(item);
                    }
                    else
                    {
                        // Without a storage path there is nothing to point the OCR service at, so
                        // the entry is skipped unchanged.
                        if (string.IsNullOrEmpty(item.Path))
                        {
                            _logger.LogWarning($"Document {item.Id} không có đường dẫn file, bỏ qua");
                            continue;
                        }

                        // Cập nhật trạng thái document
                        item.SampleConfigDocumentId = id;
                        // Sets PROCESSING and clears the check flags before the commit, which
                        // precedes the request.
                        item.OcrStatus = StatusOcr.PROCESSING;
                        item.CheckStatus = StatusCheck.NOTCHECK;
                        item.IsCheckFirst = false;
                        item.IsCheckSecond = false;
                        item.UpdatedBy = userClaims.fullName;
                        item.UserOcr = userClaims.userId;
                        item.UserOcrBy = userClaims.fullName;
                        item.OcrAt = DateTime.Now;
                        item.CompanyId = userClaims.companyId;

                        _entityRepo.Update(item);
                        await _unitOfWork.CommitChangesAsync();

                        // Gửi đến API OCR
                        var document = new DocumentModel
                        {
                            s3_path = "s3://" + bucketName + "/" + item.Path,
                            customer_id = userClaims.companyId,
                            config_template_id = id,
                            callback_url = $"{urlWebhook}/{item.Id}",
                            access_key = accessKey,
                            secret_key = secretKey,
                            endpoint = endpoint,
                        };

                        // Each valid document gets its own request, carrying the template `id` and
                        // a callback address ending in the document id.
                        PostApiOcr(document);
                    }
                }

                // Dispatch finished; recognition results arrive later.
                def.meta = new Meta(200, "Đang nhận dạng tài liệu!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi khi nhận dạng tài liệu");
                // Exceptions become a 500 carrying the exception message.
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            // Records the 200 or exception outcome for the user and company.
            LogAction(userClaims?.userId ?? 0, userClaims?.fullName ?? "", userClaims?.companyId ?? 0, "Gửi nhận dạng tài liệu", Action.IndentificationDocument, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// Posts one `DocumentModel` to the OCR service's "api/submit-ocr" endpoint, relative to
        /// `AppSettings:UrlOcr`, and logs the reply. Every exception is caught and logged, so
        /// callers never see a failure from this method.
        /// </summary>
        public async Task PostApiOcr(DocumentModel document)
        {
            try
            {
                // The relative path resolves against this base by the usual URI rules. A base path
                // "/v1/" gives "/v1/api/submit-ocr", while "/v1" without the trailing slash gives
                // "/api/submit-ocr".
                var urlOcr = _configuration["AppSettings:UrlOcr"];

                // The logged copy leaves out `access_key` and `secret_key` and keeps the other
                // fields.
                var documentForLog = JsonConvert.SerializeObject(new { document.s3_path, document.customer_id, document.config_template_id, document.callback_url, document.endpoint });

                _logger.LogInformation("Gửi đến domain: " + urlOcr + documentForLog);

                // Tạo HttpClient và đặt Base URL
                var client = new HttpClient();
                // A missing `UrlOcr` setting makes `new Uri` throw, which the catch below only
                // logs.
                client.BaseAddress = new Uri(urlOcr);

                // Gửi yêu cầu POST
                var response = await client.PostAsJsonAsync("api/submit-ocr", document);

                _logger.LogInformation("Đã gửi đến domain với object : " + documentForLog);
                // The response object's text form records the status code and headers, not the
                // body.
                _logger.LogInformation("Đã gửi đến domain với response : " + $"{response}");

                // Kiểm tra và đọc phản hồi
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation("Response: " + result);
                }
                else
                {
                    var result = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Có lỗi xảy ra: " + result);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                _logger.LogError("Có lỗi xảy ra: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a callback from the OCR service to the document whose `Id` is `id`, the id that
        /// the submission put at the end of `callback_url`. It records the result paths, settles
        /// `OcrStatus` from `req.status` and, on success, reads the result files from the
        /// `StorageS3` storage. For OCR-type documents it may create a Review copy and store mapped
        /// data. Any exception answers 400 "Lỗi !!!", and the final `Update` and commit are
        /// skipped.
        /// </summary>
        public async Task<DefaultResponse> HanndleApiOcr(ResponseApi req, int id)
        {
            DefaultResponse def = new DefaultResponse();

            _logger.LogInformation("Handle Api Ocr !!!!!!!");
            // The whole callback body is serialized into the log.
            _logger.LogInformation("request : " + JsonConvert.SerializeObject(req));

            _logger.LogInformation("document id: " + id);

            try
            {
                // The converted path is passed to the mapping service and to `GetFieldByDataJson`;
                // the downloads use the paths stored on the document instead.
                var convertPath = StringHelperExtension.ConvertS3Url(req.s3_path ?? "");

                _logger.LogInformation("Convert path : " + convertPath);

                // The same document is loaded again by `DownLoadOcrFile` during the success
                // branch.
                var document = _entityRepo.FindByCondition(t => t.Id == id, true);

                _logger.LogInformation("document by id: " + JsonConvert.SerializeObject(document));

                // An unknown id answers 400 without changing anything.
                if (document is not null)
                {
                    // These fields are written for every status, before the status branches run.
                    document.OcrAt = DateTime.Now;
                    document.ProccessingTime = req.processing_time ?? "";
                    // `PartText` and `PartJson` must be set before the success branch, because
                    // `DownLoadOcrFile` reads these two properties back to find what to download.
                    document.PartText = req.ocr_result_path;
                    document.PartJson = req.data_result_path;

                    _logger.LogInformation("API Ocr req.status : " + req.status);

                    // Xử lý BatchInfo: nếu IsDone, set IsLast = true
                    if (document.BatchInfo != null)
                    {
                        // A missing `is_done` counts as not done.
                        bool isDone = req.is_done ?? false;
                        document.BatchInfo = isDone
                            ? document.BatchInfo.MarkAsDone(req.message ?? "")
                            : document.BatchInfo.ToJson(req.is_done, req.message);
                        
                        // `IsLast` true makes the document eligible again for the folder
                        // submission queries, which only take documents whose `IsLast` is true or
                        // null.
                        if (isDone)
                        {
                            document.IsLast = true;
                            _logger.LogInformation("Marked batch document as done - Id: " + document.Id);
                        }
                        
                        _logger.LogInformation("BatchInfo: " + document.BatchInfo);
                    }

                    // Here an unset `IsCreate` means "true". `bool.Parse` accepts only "true" or
                    // "false", ignoring case and surrounding spaces. Any other value throws
                    // `FormatException` in the OCR branch and ends in the 400 catch.
                    var isCreate = _configuration["AppSettings:IsCreate"];
                    if (string.IsNullOrEmpty(isCreate))
                    {
                        isCreate = "true";
                    }

                    _logger.LogInformation("IsCreate config: " + isCreate);

                    // The status strings are compared exactly and case-sensitively. "Success", a
                    // null status or any unknown text falls through to FAILED.
                    if (req.status == "processing")
                    {
                        document.OcrStatus = StatusOcr.PROCESSING;

                        _logger.LogInformation("Set OcrStatus to PROCESSING");
                    }
                    else if (req.status == "success")
                    {
                        _logger.LogInformation("Xử lý OCR thành công, set OcrStatus = SUCCESS");

                        // SUCCESS is set before the downloads. If a download or the mapping
                        // throws, the catch skips the `Update` and the commit below.
                        document.OcrStatus = StatusOcr.SUCCESS;

                        
                        var resultOcr = await DownLoadFileOcrResultProcess(id);
                        var resultDataOcr = await DownLoadFileOCRDataProcess(id);

                        _logger.LogInformation("Ocr result : " + resultOcr);
                        _logger.LogInformation("Ocr data : " + resultDataOcr);

                        // A Review document stores the raw results and is marked second-checked.
                        // Types other than Review and OCR, Digitized included, skip both branches
                        // and keep their JSON fields.
                        if (document.Type == TypeDocument.Review)
                        {
                            _logger.LogInformation("Document type là Review, cập nhật DữLiệu review cuối vào Document");
                            document.JsonGeneralData = resultOcr;
                            document.JsonContent = resultDataOcr;
                            document.IsCheckSecond = true;
                        }
                        else if (document.Type == TypeDocument.OCR)
                        {

                            _logger.LogInformation("Document type OCR, tạo review cho document");

                            // The Review copy is created only when `IsCreate` parses to true; its
                            // returned entity is used only for the log line.
                            if (bool.Parse(isCreate))
                            {
                                var createReview = await CreateReviewForDocument(document, resultOcr, resultDataOcr);

                            _logger.LogInformation("Create review for document OCR : " + createReview);
                            }

                            // Converting the nullable `SampleConfigDocumentId` to `long` throws
                            // `InvalidOperationException` when it is null. The submission methods
                            // set it to the template id before sending.
                            var mapData = await MapDataToMapping(convertPath, resultOcr, resultDataOcr, (long)(document.SampleConfigDocumentId));

                            // OCR documents come back first-checked and not second-checked,
                            // whichever mapping outcome follows.
                            document.IsCheckFirst = true;
                            document.IsCheckSecond = false;

                            // The mapping response is trusted only when its meta code is 200.
                            // `MapDataToMapping` turns an HTTP failure into a meta carrying the
                            // HTTP code, and that also lands in the else branch.
                            if (mapData.meta.error_code == 200)
                            {
                                _logger.LogInformation("Có dữ liệu map document");

                                // The mapping result's `data` is decrypted into
                                // `MappingUpdateForDocumentQuery` and stored re-serialized as
                                // `JsonGeneralData`.
                                MappingUpdateForDocumentQuery dataMapping = EncryptHelper.DecryptObject<MappingUpdateForDocumentQuery>(mapData.data);

                                _logger.LogInformation("DataMapping : " + JsonConvert.SerializeObject(dataMapping));

                                _logger.LogInformation("Result Json : " + JsonConvert.SerializeObject(dataMapping));

                                document.JsonGeneralData = JsonConvert.SerializeObject(dataMapping);
                                document.JsonContent = resultDataOcr;

                                _logger.LogInformation("Update Document Mapping for document");
                                _logger.LogInformation("Update Document Mapping CheckedBy : " + JsonConvert.SerializeObject(document.JsonGeneralData));

                            }
                            else
                            {
                                // Without mapped data, the raw recognition result becomes the
                                // general data.
                                _logger.LogInformation("Không có dữ liệu map document");

                                document.JsonGeneralData = resultOcr;
                                document.JsonContent = resultDataOcr;

                                _logger.LogInformation("Update Document Mapping JsonGeneralData" + document.JsonGeneralData);
                                _logger.LogInformation("Update Document Mapping JsonContent" + document.JsonContent);
                            }

                            await GetFieldByDataJson(convertPath, document.Id, 2);
                        }

                        _logger.LogInformation("Set OcrStatus to SUCCESS");

                    }
                    else if (req.status == "error")
                    {
                        // An "error" callback maps to ERROR; every other unrecognised status maps
                        // to FAILED.
                        document.OcrStatus = StatusOcr.ERROR;

                        _logger.LogInformation("Set OcrStatus to ERROR");

                    }
                    else
                    {
                        document.OcrStatus = StatusOcr.FAILED;


                        _logger.LogInformation("Set OcrStatus to FAILED");
                    }

                    _logger.LogInformation("Set UpdatedBy to SYSTEM");

                    // Callback updates are attributed to "SYSTEM" instead of a user.
                    document.UpdatedBy = "SYSTEM";

                    _logger.LogInformation("Update document to DB");

                    _entityRepo.Update(document);

                    _logger.LogInformation("Commit changes to DB");

                    // A single commit writes every change above for this callback.
                    await _unitOfWork.CommitChangesAsync();

                    // The 200 reply tells the OCR service the callback was applied.
                    def.meta = new Meta(200, "Xử lý ApiOcr thành công !!!");
                }
                else
                {
                    def.meta = new Meta(400, "Không tìm thấy tài liệu !!!");
                }

                _logger.LogInformation("Handle Api Ocr Success !!!!!!!");
            }
            catch (Exception ex)
            {
                _logger.LogError("Handle Api Ocr : " + ex.Message + " !!!!!!!");

                // The caller gets only a generic message; the exception text goes to the log.
                def.meta = new Meta(400, "Lỗi !!!");
            }

            return def;
        }

        /// <summary>
        /// Handles callbacks sent to the Cl webhook. Like `HanndleApiOcr`, it records paths and
        /// status, but it reads results from the `StorageCl` storage, ignores `BatchInfo` and never
        /// calls the mapping service. Unset `IsCreate` means "false" here. On a "processing" status
        /// it also posts an export request for the document when a `LogExportDocumentExcel` row
        /// points at it, and then sets `OcrStatus` from that request's result.
        /// </summary>
        public async Task<DefaultResponse> HanndleApiOcrCl(ResponseApi req, int id)
        {
            DefaultResponse def = new DefaultResponse();

            _logger.LogInformation("Handle Api Ocr !!!!!!!");
            _logger.LogInformation("request : " + JsonConvert.SerializeObject(req));
            
            _logger.LogInformation("document id: " + id);

            try
            {
                // The converted path is passed on only to `GetFieldByDataJson`.
                var convertPath = StringHelperExtension.ConvertS3Url(req.s3_path ?? "");

                _logger.LogInformation("Convert path : " + convertPath);

                var document = _entityRepo.FindByCondition(t => t.Id == id, true);

                _logger.LogInformation("document by id: " + JsonConvert.SerializeObject(document));

                if (document is not null)
                {
                    // Recorded for every status, before branching; the downloads below depend on
                    // `PartText` and `PartJson` being set first.
                    document.OcrAt = DateTime.Now;
                    document.ProccessingTime = req.processing_time ?? "";
                    document.PartText = req.ocr_result_path;
                    document.PartJson = req.data_result_path;

                    _logger.LogInformation("API Ocr req.status : " + req.status);

                    // An unset `IsCreate` means "false" here, the opposite of `HanndleApiOcr`. A
                    // value `bool.Parse` rejects throws in the OCR branch and ends in the 400
                    // catch.
                    var isCreate = _configuration["AppSettings:IsCreate"];
                    if (string.IsNullOrEmpty(isCreate))
                    {
                        isCreate = "false";
                    }

                    // Records that this callback was "processing", so the export step runs after
                    // the commit.
                    bool isProcessing = false;
                    if (req.status == "processing")
                    {
                        document.OcrStatus = StatusOcr.PROCESSING;

                        _logger.LogInformation("Set OcrStatus to PROCESSING");
                        isProcessing = true;
                    }
                    else if (req.status == "success")
                    {
                        document.OcrStatus = StatusOcr.SUCCESS;

                        var resultOcr = await DownLoadFileOcrResultProcessCl(id);
                        var resultDataOcr = await DownLoadFileOCRDataProcessCl(id);

                        _logger.LogInformation("Ocr result : " + resultOcr);
                        _logger.LogInformation("Ocr data : " + resultDataOcr);

                        // Unlike `HanndleApiOcr`, the Review branch here leaves `IsCheckSecond`
                        // unchanged.
                        if (document.Type == TypeDocument.Review)
                        {
                            _logger.LogInformation("Document type là Review, cập nhật DữLiệu review cuối vào Document");
                            document.JsonGeneralData = resultOcr;
                            document.JsonContent = resultDataOcr;
                        }
                        else if (document.Type == TypeDocument.OCR)
                        {

                            _logger.LogInformation("Document type OCR, tạo review cho document");

                            if (bool.Parse(isCreate))
                            {
                                var createReview = await CreateReviewForDocument(document, resultOcr, resultDataOcr);
                            }

                            // OCR documents store the raw results directly, since no mapping step
                            // runs in this handler.
                            document.IsCheckFirst = true;
                            document.IsCheckSecond = false;
                            document.JsonGeneralData = resultOcr;
                            document.JsonContent = resultDataOcr;


                            _logger.LogInformation("Update Document Mapping JsonGeneralData" + document.JsonGeneralData);
                            _logger.LogInformation("Update Document Mapping JsonContent" + document.JsonContent);

                            await GetFieldByDataJson(convertPath, document.Id, 2);
                        }

                        _logger.LogInformation("Set OcrStatus to SUCCESS");

                    }
                    else if (req.status == "error")
                    {
                        // Exact "error" maps to ERROR; anything unmatched, null included, maps to
                        // FAILED.
                        document.OcrStatus = StatusOcr.ERROR;

                        _logger.LogInformation("Set OcrStatus to ERROR");

                    }
                    else
                    {
                        document.OcrStatus = StatusOcr.FAILED;


                        _logger.LogInformation("Set OcrStatus to FAILED");
                    }

                    _logger.LogInformation("Set UpdatedBy to SYSTEM");

                    document.UpdatedBy = "SYSTEM";

                    _logger.LogInformation("Update document to DB");

                    _entityRepo.Update(document);

                    _logger.LogInformation("Commit changes to DB");

                    // The document, with PROCESSING, is committed before the export request goes
                    // out.
                    await _unitOfWork.CommitChangesAsync();

                    if (isProcessing)
                    {
                        _logger.LogInformation("Gọi service python để xử lý bóc tách file excel");

                        _logger.LogInformation("Lấy log file từ document id : " + id);

                        // The export log row is found by `ObjectId` equal to the document id. With
                        // no such row the export step is skipped and only a log line is written.
                        var logFile = _unitOfWork.repository<LogExportDocumentExcel>().FindByCondition(t => t.ObjectId == id);

                        _logger.LogInformation("Log file : " + JsonConvert.SerializeObject(logFile));

                        if (logFile is not null)
                        {
                            _logger.LogInformation("Log file khác null");

                            using var httpClient = new HttpClient();

                            _logger.LogInformation("Khởi tạo http client");

                            // An empty `ExportStatementPdf` setting skips the request, but
                            // `EndTime` is still set and committed below.
                            var url = _configuration["AppSettings:ExportStatementPdf"];

                            _logger.LogInformation("Url export excel : " + url);

                            if (!string.IsNullOrEmpty(url))
                            {

                                var request = new
                                {
                                    s3_file_path = $"s3://{logFile.BucketS3}/{logFile.FilePath}",

                                    filter_json_result_path = new ExportFilterToFile { document_id = document.Id, export_excel_id = logFile.Id, type = 1, sheet_name = "Tong hop", template_id = logFile.ExportExcelTypeId },
                                    filter_text_result_path = new ExportFilterToFile { document_id = document.Id, export_excel_id = logFile.Id, type = 2, sheet_name = "Chi tiet", template_id = logFile.ExportExcelTypeId },

                                    filter_json_data = document.JsonContent,
                                    filter_text_data = document.PartText,
                                    sheet_name = logFile.SheetName
                                };

                                _logger.LogInformation("Body request : " + JsonConvert.SerializeObject(request));

                                // The request body is serialized with System.Text.Json using the
                                // anonymous object's property names as written.
                                var response = await httpClient.PostAsJsonAsync(url, request);

                                _logger.LogInformation("Response post async: " + JsonConvert.SerializeObject(response));

                                // Any non-success HTTP status takes the FAILED branch.
                                if (response is not null && response.IsSuccessStatusCode)
                                {
                                    _logger.LogInformation("Response post async khác null");

                                    var raw = await response.Content.ReadAsStringAsync();

                                    _logger.LogInformation("Response raw từ statement: " + raw);

                                    // The reply's `data` field is only logged. A parse failure is
                                    // logged and does not change the outcome, which depends solely
                                    // on the HTTP status.
                                    try
                                    {
                                        using var doc = System.Text.Json.JsonDocument.Parse(raw);
                                        var root = doc.RootElement;

                                        if (root.TryGetProperty("data", out var dataElement))
                                        {
                                            _logger.LogInformation("📦 Data từ statement: " + dataElement.GetRawText());
                                        }
                                        else
                                        {
                                            _logger.LogWarning("⚠️ Không tìm thấy field 'data' trong response statement!");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError("💥 Lỗi parse response statement: " + ex.Message);
                                    }

                                    // The status changes here come after the document's commit
                                    // above; the only commit that follows them is the log-row
                                    // commit at the end of this block.
                                    document.OcrStatus = StatusOcr.SUCCESS;
                                }
                                else
                                {
                                    _logger.LogInformation("Response post async null");

                                    document.OcrStatus = StatusOcr.FAILED;
                                }
                            }

                            _logger.LogInformation("Set logFile EndTime");

                            // Marks the end of the export attempt whether the request succeeded,
                            // failed or was skipped for an empty URL.
                            logFile.EndTime = DateTime.Now;

                            _logger.LogInformation("Set logFile update");

                            _unitOfWork.repository<LogExportDocumentExcel>().Update(logFile);

                            _logger.LogInformation("Set logFile commit to db");

                            await _unitOfWork.CommitChangesAsync();
                        }
                        else
                        {
                            _logger.LogInformation("Log file null");
                        }
                    }

                    // Answers 200 whether or not the export step ran or succeeded.
                    def.meta = new Meta(200, "Xử lý ApiOcr thành công !!!");
                }
                else
                {
                    def.meta = new Meta(400, "Không tìm thấy tài liệu !!!");
                }

                _logger.LogInformation("Handle Api Ocr Success !!!!!!!");
            }
            catch (Exception ex)
            {
                _logger.LogError("Handle Api Ocr : " + ex.Message + " !!!!!!!");

                // Any exception answers 400 with a generic message; the details go only to the
                // log.
                def.meta = new Meta(400, "Lỗi !!!");
            }

            return def;
        }

        /// <summary>The recognition result (PartText) of the document, read from the storage of type 1 (S3).</summary>
        private Task<string> DownLoadFileOcrResultProcess(int id) => DownLoadOcrFile(id, d => d.PartText, "AppSettings:StorageS3");

        /// <summary>The recognised data (PartJson) of the document, read from the storage of type 1 (S3).</summary>
        private Task<string> DownLoadFileOCRDataProcess(int id) => DownLoadOcrFile(id, d => d.PartJson, "AppSettings:StorageS3");

        /// <summary>
        /// The recognition result (`PartText`) of the document, read from the `StorageCl` storage.
        /// </summary>
        private Task<string> DownLoadFileOcrResultProcessCl(int id) => DownLoadOcrFile(id, d => d.PartText, "AppSettings:StorageCl");

        /// <summary>
        /// The recognised data (`PartJson`) of the document, read from the `StorageCl` storage.
        /// </summary>
        private Task<string> DownLoadFileOCRDataProcessCl(int id) => DownLoadOcrFile(id, d => d.PartJson, "AppSettings:StorageCl");

        /// <summary>
        /// The object at one of the document's s3:// result paths. The callback carries no keys, so
        /// the storage's endpoint and keys come from the settings; the bucket is the path's. The
        /// callback holds the document tracked, so the paths it has just set are read here.
        /// </summary>
        private async Task<string> DownLoadOcrFile(int id, Func<Document, string> path, string storage)
        {
            // An id with no document makes the `path` selector throw `NullReferenceException`,
            // which reaches the calling handler's catch.
            var document = _entityRepo.FindByCondition(t => t.Id == id, true);
            var location = StringHelperExtension.ConvertS3Url(path(document) ?? "");
            if (string.IsNullOrEmpty(location) || !location.StartsWith("s3://"))
            {
                return null;
            }

            var bucket = location.Substring(5).Split('/')[0];
            var key = location.Substring(5 + bucket.Length + 1);
            // A missing settings section gives an empty `S3Config`, so the client is built with
            // null keys and endpoint.
            var config = _configuration.GetSection(storage).Get<S3Config>() ?? new S3Config();
            // `ServiceURL` points the client at the configured endpoint. `ForcePathStyle` puts the
            // bucket in the URL path instead of the host name.
            using var client = new AmazonS3Client(config.AccessKey, config.SecretKey, new AmazonS3Config { ServiceURL = config.EndPoint, ForcePathStyle = true });
            using var response = await client.GetObjectAsync(bucket, key);
            using var reader = new StreamReader(response.ResponseStream);
            // The whole object is read into one string as text.
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// The general data that the mapping service (AppSettings:UrlMapping) maps from the
        /// recognition result and data of a document of template templateId.
        /// </summary>
        private async Task<DefaultResponse> MapDataToMapping(string s3Path, string resultOcr, string resultData, long templateId)
        {
            // A fresh `HttpClient` per call, disposed when the method returns.
            using var client = new HttpClient();
            var response = await client.PostAsJsonAsync(_configuration["AppSettings:UrlMapping"], new
            {
                s3_path = s3Path,
                result_ocr = resultOcr,
                result_data = resultData,
                template_id = templateId
            });
            var body = await response.Content.ReadAsStringAsync();
            // On HTTP success the body itself is parsed as a `DefaultResponse`, so its own
            // `meta.error_code` decides whether the caller uses the mapped data. On failure the
            // HTTP code and raw body become the meta. For example, a 502 reply gives `error_code`
            // 502 with the body as the message.
            return response.IsSuccessStatusCode
                ? JsonConvert.DeserializeObject<DefaultResponse>(body)
                : new DefaultResponse { meta = new Meta((int)response.StatusCode, body) };
        }

        /// <summary>A copy of the document, of type Review, holding the OCR result for checking.</summary>
        private async Task<Document> CreateReviewForDocument(Document document, string resultOcr, string resultData)
        {
            // The copy carries the source document's folder, file, template, recognition user and
            // time and company. It starts ACTIVE, SUCCESS and not checked, and holds the passed
            // results in its JSON fields. No `Id`, `IsLast` or `BatchInfo` is copied.
            var review = new Document
            {
                FolderId = document.FolderId,
                FileName = document.FileName,
                Path = document.Path,
                SampleConfigDocumentId = document.SampleConfigDocumentId,
                Size = document.Size,
                ConfigParamId = document.ConfigParamId,
                NumberPage = document.NumberPage,
                OrderNumber = document.OrderNumber,
                Type = TypeDocument.Review,
                Status = EntityStatus.ACTIVE,
                OcrStatus = StatusOcr.SUCCESS,
                CheckStatus = StatusCheck.NOTCHECK,
                JsonGeneralData = resultOcr,
                JsonContent = resultData,
                UserOcr = document.UserOcr,
                UserOcrBy = document.UserOcrBy,
                OcrAt = document.OcrAt,
                CompanyId = document.CompanyId,
                CreatedAt = DateTime.Now,
                CreatedBy = "SYSTEM"
            };
            // The copy is only added to the repository here; no commit is made in this method.
            await _entityRepo.AddAsync(review);
            return review;
        }

        /// <summary>
        /// What this step of the callbacks did is not visible from them, and they use no result of
        /// it: it does nothing.
        /// </summary>
        private Task GetFieldByDataJson(string s3Path, int documentId, int type) => Task.CompletedTask;
    }

}

/*
 * Serves three document operations: a grid of a folder's documents with their extracted field
 * values, replacement of a document's stored file, and download of a folder's table-of-contents
 * file. GetValue builds the grid columns from level names and sample-config items, then builds one
 * row per document by layering document properties, the folder chain from BuildArchiveHierarchy,
 * general data and form fields. ChangeDocument and GetTableOfContents pick S3 credentials per
 * folder and talk to an S3-compatible endpoint with path-style addressing. Each public method
 * reports its outcome in the returned DefaultResponse's meta rather than throwing.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    /// <summary>
    /// Builds the column list and rows for one page of documents under req.ArchiveId; type 2 keys
    /// sample-config and field values by Code, and any other value keys them by Name.
    /// </summary>
    public async Task<DefaultResponse> GetValue(UserClaims userClaims, CheckDocumentRequest req, byte type)
    {
        var def = new DefaultResponse();

        try
        {
            var response = new DynamicTableResponse
            {
                Columns = new List<ColumnDefinition>(),
                Rows = new List<Dictionary<string, object>>()
            };

            // A caller with roleLevel 1 sees level names of every company; others see only their
            // own company's.
            var levelNames = await _levelNamesRepository.All(true)
                .AsNoTracking()
                .Where(x => userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)
                .OrderBy(p => p.Level)
                .ToListAsync();
            // When the subfolder lookup returns null, the requested folder alone is searched.
            var allFolderIds = await GetAllSubFolderIds(req.ArchiveId.GetValueOrDefault(), userClaims.companyId) ?? new List<int> { req.ArchiveId.GetValueOrDefault() };
            // Page defaults to 1 and page size to 50, so only that page of documents can become
            // rows.
            var documentInArchives = await GetAllDocumnetByFolderId(req.ArchiveId.GetValueOrDefault(), userClaims.companyId, req.SampleConfigDocumentId.GetValueOrDefault(), req.Page.GetValueOrDefault(1), req.Page_Size.GetValueOrDefault(50));

            var sampleConfigItems = await _sampleConfigItemDocumentRepository.All(true)
                .AsNoTracking()
                .Where(p => p.SampleConfigDocumentId == req.SampleConfigDocumentId && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                .OrderBy(p => p.Order)
                .ToListAsync();

            // Only folders with IsChildren true get rows; documents of other folders in the page
            // are skipped.
            var ChilSubs = await _archivesRepository.All(true)
                .AsNoTracking()
                .Where(p => allFolderIds.Contains(p.Id) && p.IsChildren == true && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                .ToListAsync();

            // CheckStatus is the first column and is not exported.
            response.Columns.Add(new ColumnDefinition { Field = "CheckStatus", Header = "Nhập liệu", Sortable = false, Filterable = false, IsHide = false, IsExport = false, IsChange = false });
            var userRole = await _context.ArchivesPermissions
            .FromSqlInterpolated($@"
                        SELECT * 
                        FROM archivespermissions
                        WHERE archiveid = {req.ArchiveId}
                          AND companyid = {userClaims.companyId}
                          AND {userClaims.userId} = ANY(permissionuserid)")
                .FirstOrDefaultAsync();

            // One column per level name, in Level order, keyed by the level's Code; these match
            // the keys BuildArchiveHierarchy writes when isCode is false.
            foreach (var item in levelNames)
            {
                var res = new ColumnDefinition();
                res.Field = item.Code;
                res.Header = item.HeaderName;
                res.Sortable = false;
                res.Filterable = false;
                res.IsHide = false;
                res.IsExport = true;
                res.IsChange = false;
                response.Columns.Add(res);
            }

            int nextIndex = levelNames.Count();

            foreach (var item in sampleConfigItems)
            {
                var res = new ColumnDefinition();
                // The field key must match the key used for the row values below, so both follow
                // the same type rule: with type 2 an item with Code "c1" and Name "Field A" gives
                // field "c1", otherwise "Field A".
                res.Field = type == 2 ? item.Code : item.Name;
                res.Header = item.Name;
                res.Sortable = true;
                res.Filterable = true;
                res.IsExport = true;
                res.IsChange = true;
                response.Columns.Add(res);
            }

            // Path is added last and hidden, but still exported.
            response.Columns.Add(new ColumnDefinition { Field = "Path", Header = "Đường dẫn", Sortable = false, Filterable = false, IsHide = true, IsExport = true, IsChange = false });

            foreach (var ChilSub in ChilSubs)
            {
                if (ChilSub != null)
                {
                    // Loaded once per subfolder and shared by all its documents.
                    var hierarchyData = await BuildArchiveHierarchy(ChilSub.Id, false);
                    foreach (var document in documentInArchives.Where(d => d.FolderId == ChilSub.Id))
                    {
                        string Path = "";

                        var rowData = new Dictionary<string, object>();

                        // Every public property of the document is copied into the row first, so
                        // any later key with the same name overwrites it.
                        foreach (var prop in document.GetType().GetProperties())
                        {
                            var value = prop.GetValue(document);
                            rowData[prop.Name] = value;
                        }

                        // Folder names from root down to this subfolder, each under its level's
                        // key.
                        foreach (var item in hierarchyData)
                        {
                            foreach (var kvp in item)
                            {
                                rowData[kvp.Key] = kvp.Value;
                                Path += kvp.Value?.ToString() + "/";
                            }
                        }

                        var generalData = !string.IsNullOrEmpty(document.JsonGeneralData)
                            ? JsonConvert.DeserializeObject<List<GeneralData>>(document.JsonGeneralData)
                            : new List<GeneralData>();
                        //Trường dữ liệu chung
                        foreach (var item in generalData)
                        {
                            // General-data entries with an empty key are skipped; a null value
                            // becomes "".
                            var key = type == 2 ? item.Code : item.Name;
                            if (!string.IsNullOrEmpty(key)) rowData[key] = item.Value ?? "";
                        }

                        // Trường dữ liệu biểu mẫu
                        if (!string.IsNullOrEmpty(document.JsonContent))
                        {
                            var ContentObject = JsonConvert.DeserializeObject<List<Models.Data.Fields>>(document.JsonContent)
                                ?? new List<Models.Data.Fields>();

                            foreach (var it in ContentObject)
                            {
                                // A parent is written before its children here, so a child with
                                // the same key wins in this pass, and null values become "".
                                var key = type == 2 ? it.Code : it.Name;
                                if (!string.IsNullOrEmpty(key)) rowData[key] = it.Value ?? "";

                                if (it.Children?.Count > 0)
                                {
                                    foreach (var cit in it.Children)
                                    {
                                        var ckey = type == 2 ? cit.Code : cit.Name;
                                        if (!string.IsNullOrEmpty(ckey)) rowData[ckey] = cit.Value ?? "";
                                    }
                                }
                            }
                        }

                        // A second pass over the same JSON writes children before their parent and
                        // keeps values as they are, null included, so for any key written here
                        // this pass decides the final value.
                        if (document.JsonContent != null)
                        {
                            var ContentObject = JsonConvert.DeserializeObject<List<Models.Data.Fields>>(document.JsonContent);

                            foreach (var it in ContentObject)
                            {
                                if (it.Children?.Count > 0)
                                {
                                    foreach (var cit in it.Children)
                                    {
                                        var ckey = type == 2 ? cit.Code : cit.Name;
                                        if (!string.IsNullOrEmpty(ckey)) rowData[ckey] = cit.Value;
                                    }
                                }

                                var key = type == 2 ? it.Code : it.Name;
                                if (!string.IsNullOrEmpty(key)) rowData[key] = it.Value;
                            }
                        }

                        // A document whose form is not filled in yet still has its row.
                        rowData[ "Path"] = document.Path;
                        response.Rows.Add(rowData);
                    }
                }
            }
            // On success the response carries the grid and a 200 meta; any exception instead
            // leaves data unset and meta 500, with the message only in the log.
            def.data = response;

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetValue : {Message}", ex.Message);
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }

        return def;
    }


    /// <summary>
    /// Returns one single-entry dictionary per folder from the root down to archiveId, found by
    /// recursing to the parent before adding the current folder. For folder 3 with parent 2 and
    /// root 1, the list is [folder 1, folder 2, folder 3]. A folder whose level has no LevelName
    /// entry adds nothing, and a missing folder ends the chain there.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> BuildArchiveHierarchy(int? archiveId, bool isCode)
    {
        var result = new List<Dictionary<string, object>>();

        var currentArchive = _archivesRepository.All(true).Where(a => a.Id == archiveId).FirstOrDefault();
        if (currentArchive == null) return result;

        if (currentArchive.ParentId.HasValue)
        {
            var parentData = await BuildArchiveHierarchy(currentArchive.ParentId, isCode);
            result.AddRange(parentData);
        }

        // The level name is looked up across all companies by the folder's Level.
        var levelInfo = _levelNamesRepository.All(true).Where(l => l.Level == currentArchive.Level).OrderBy(p => p.Level).FirstOrDefault();
        if (levelInfo != null)
        {
            // With isCode false the key is the level's Code, otherwise its HeaderName; the value
            // is always the folder's Name.
            if (!isCode)
            {
                var archiveData = new Dictionary<string, object>
                {
                    [levelInfo.Code] = currentArchive.Name
                };
                result.Add(archiveData);
            }
            else
            {
                var archiveData = new Dictionary<string, object>
                {
                    [levelInfo.HeaderName] = currentArchive.Name
                };
                result.Add(archiveData);
            }
        }
        return result;
    }

    /// <summary>
    /// Replaces the stored file of document id with the upload, keeping the old object in memory so
    /// it can be put back if the upload fails, then resets the document's OCR and check status.
    /// </summary>
    public async Task<DefaultResponse> ChangeDocument(UserClaims userClaims, int id, IFormFile file)
    {
        var def = new DefaultResponse();

        try
        {
            // Set first and replaced by 500 in the catch; the 404 and 400 thrown below are caught
            // there too, so they also reach the caller as meta 500 with their message.
            def.meta = new Meta(200, "Thành công!");

            var document = await _entityRepo.GetByKeyAsync(id, true);
            if (document == null) throw new CommonException("Không tìm thấy tài liệu", 404);

            string bucketName = userClaims.bucketName;
            string accessKey = userClaims.accessKey;
            string secretKey = userClaims.secretKey;
            string endpoint = userClaims.endpoint;
            // The folder must belong to the caller's company unless roleLevel is 1; its Type,
            // defaulting to 1, chooses the S3 settings, overriding the ones from the claims.
            var archive = _archivesRepository.All(true).Where(e => e.Id == document.FolderId && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId)).FirstOrDefault();
            if (archive != null)
            {
                S3Config configS3 = GetS3Config(userClaims, archive.Type.GetValueOrDefault(1));
                bucketName = configS3.BucketName;
                accessKey = configS3.AccessKey;
                secretKey = configS3.SecretKey;
                endpoint = configS3.EndPoint;
            }else
            {
                throw new CommonException("Thư mục không tồn tại!",400);
            }

            var config = new AmazonS3Config
            {
                ServiceURL = endpoint,
                ForcePathStyle = true
            };

            var client = new AmazonS3Client(accessKey, secretKey, config);
            var transferUtility = new TransferUtility(client);

            string key = document.Path;

            // If the old object cannot be read, the backup is null and the old file cannot be
            // restored later.
            MemoryStream backupOldFile = new MemoryStream();
            if (!string.IsNullOrEmpty(key))
            {
                try
                {
                    var getResponse = await client.GetObjectAsync(bucketName, key);
                    await getResponse.ResponseStream.CopyToAsync(backupOldFile);
                    backupOldFile.Position = 0;
                }
                catch
                {
                    backupOldFile = null;
                }
            }

            if (!string.IsNullOrEmpty(key))
            {
                // The old object is deleted before the new upload starts; a status other than 204
                // or 200 stops the replacement.
                var deleteResponse = await client.DeleteObjectAsync(bucketName, key);
                if (deleteResponse.HttpStatusCode != System.Net.HttpStatusCode.NoContent &&
                    deleteResponse.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new CommonException("Xóa file cũ không thành công!", 400);
                }
            }

            if (file != null && file.Length > 0)
            {
                // The new key keeps the old key's folder prefix and uses the uploaded file's name:
                // "a/b/old.pdf" with "new.pdf" gives "a/b/new.pdf", and a key with no slash gives
                // just "new.pdf".
                document.Path = key[..(key.LastIndexOf('/') + 1)] + file.FileName;
                try
                {
                    using (var stream = file.OpenReadStream())
                    {
                        var uploadRequest = new TransferUtilityUploadRequest
                        {
                            InputStream = stream,
                            Key = document.Path,
                            BucketName = bucketName,
                            CannedACL = S3CannedACL.PublicRead,
                            ContentType = file.ContentType
                        };

                        await transferUtility.UploadAsync(uploadRequest);
                    }
                }
                catch (Exception)
                {
                    // On upload failure the document keeps its old path, and the backup is written
                    // back under the old key with a generic content type.
                    document.Path = key;
                    if (backupOldFile != null)
                    {
                        backupOldFile.Position = 0;
                        await transferUtility.UploadAsync(new TransferUtilityUploadRequest
                        {
                            InputStream = backupOldFile,
                            Key = key,
                            BucketName = bucketName,
                            CannedACL = S3CannedACL.PublicRead,
                            ContentType = "application/octet-stream"
                        });
                    }
                    throw new CommonException("Upload file mới thất bại, file cũ đã được khôi phục.", 500);
                }
            }

            document.FileName = file.FileName;
            document.Size = file.Length;
            // A replaced file is marked as needing recognition again and as not yet checked.
            document.OcrStatus = StatusOcr.OcrYes;
            document.CheckStatus = StatusCheck.CheckNo;
            document.UpdatedAt = DateTime.Now;
            document.UpdatedById = userClaims.userId;
            document.UpdatedBy = userClaims.fullName;

            _entityRepo.Update(document);
            // The document is saved only after the upload has succeeded.
            await _unitOfWork.CommitChangesAsync();

            def.data = document;
        }
        catch (Exception ex)
        {
            def.meta = new Meta(500, ex.Message);
        }
        // Logged whether the replacement succeeded or failed, with the final meta's error code.
        LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Thay thế tài liệu",ApiEnums.Action.Change, def.meta.error_code);
        return def;
    }
    /// <summary>
    /// Finds the table-of-contents document of folderId and returns its file name, bytes and
    /// content type as a tuple in data.
    /// </summary>
    public async Task<DefaultResponse> GetTableOfContents(UserClaims userClaims, int folderId)
    {
        var def = new DefaultResponse();

        try
        {
            // Both a missing folder and a folder without a TOC entry give the same 404 message.
            var folderExists = await _archivesRepository.All(true)
                .AsNoTracking()
                .AnyAsync(p => p.Id == folderId && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId));

            if (!folderExists)
            {
                def.meta = new Meta(404, "Thư mục hiện không có mục lục");
                return def;
            }

            // Lấy danh sách tài liệu trong thư mục
            var documents = await _entityRepo.All(true)
                .Where(x => x.FolderId == folderId && x.Status != EntityStatus.Delete)
                .ToListAsync();

            // Tìm mục lục với Type = 3
            var tableOfContents = documents.Where(e=>e.Type.GetValueOrDefault() == TypeDocument.TOCEntry).FirstOrDefault();

            // Documents with Delete status are not considered; the first remaining TOCEntry is
            // used.
            if (tableOfContents == null)
            {
                def.meta = new Meta(404, "Thư mục hiện không có mục lục");
                return def;
            }

            // Cấu hình S3
            var s3Config = GetS3ConfigOfFolder(userClaims, folderId);
            string bucketName = s3Config.BucketName;
            string accessKey = s3Config.AccessKey;
            string secretKey = s3Config.SecretKey;
            string endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config
            {
                ServiceURL = endpoint,
                ForcePathStyle = true
            };

            // Kết nối S3
            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                // Failures while downloading are reported separately from other errors, with the
                // S3 error text after their own prefix.
                var response = await client.GetObjectAsync(bucketName, tableOfContents.Path);

                using (var responseStream = response.ResponseStream)
                {
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        await responseStream.CopyToAsync(memoryStream);
                        memoryStream.Position = 0;
                        // The bytes are copied out with ToArray, so the tuple stays usable after
                        // the stream is disposed.
                        def.data = (tableOfContents.FileName, memoryStream.ToArray(), response.Headers.ContentType);

                        def.meta = new Meta(200, "Lấy file mục lục thành công");
                    }
                }
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, "Lỗi khi tải file từ S3: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            def.meta = new Meta(500, "Lỗi khi xử lý: " + ex.Message);
        }

        return def;
    }

}

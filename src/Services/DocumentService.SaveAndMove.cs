/*
 * Saves edited OCR document content: the caller's archive-permission row decides whether the save
 * is allowed and which review stamps it sets, then a history row is added, one commit is made, and
 * a search-index entry built from the folder hierarchy and the document's fields is pushed on a
 * best-effort basis. Save and SaveArc follow the same path (load the document, check permission,
 * apply role rules, stage the document, folder and history changes, commit, then index), but
 * differ in which roles pass and which check flags they reset. The remaining methods mark parent
 * folders as archived once all their subfolders are, move an S3 object by copy and delete, build a
 * slash-separated folder path, fetch a document, and assemble the column list for a dynamic
 * document table. Save, SaveArc, GetDocumentById and GetHeader catch their errors and report them
 * in the response meta rather than throwing.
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
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Helpers;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NPOI.XWPF.UserModel;
using System.Linq;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using LinqKit;
using System.IO.Compression;
using System.Security.Cryptography;
using NPOI.SS.Formula.Functions;
using NPOI.OpenXmlFormats.Dml.Chart;
using System.Runtime.CompilerServices;
using NPOI.POIFS.FileSystem;
using NPOI.HSSF.UserModel;
using Amazon.S3.Model;
using Amazon.S3;
using Microsoft.AspNetCore.Mvc;
using NPOI.SS.Formula;
using System.Diagnostics.Metrics;
using System.Text;
using Newtonsoft.Json;
namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Saves new JSON content on an existing document; entity.Id must match a stored document,
        /// otherwise the save fails with a not-found message and no row is created here.
        /// </summary>
        public async Task<DefaultResponse> Save(UserClaims userClaims, DocumentRequest entity)
        {
            // Created outside the try so the action log at the end can read its meta whether the
            // save succeeded or failed.
            DefaultResponse def = new DefaultResponse();
            try
            {
                // The success meta is set up front; any exception below, including the 404 and 403
                // CommonExceptions, is replaced in the catch by code 500 and the exception's
                // message.
                def.meta = new Meta(200, "Thêm mới thành công!");
                var Cur = await _entityRepo.All(true).FirstOrDefaultAsync(p => p.Id == entity.Id);
                if (Cur == null) throw new CommonException("Không tìm thấy!", 404);
                // FromSqlInterpolated sends the interpolated values as SQL parameters. A row
                // matches when it belongs to the document's folder and the caller's company, lists
                // the caller's id in the permissionuserid array, and does not have status 99; if
                // several rows match, only the first is used.
                var userRole = await _context.ArchivesPermissions.FromSqlInterpolated($@"
                        SELECT * 
                        FROM archivespermissions
                        WHERE archiveid = {Cur.FolderId}
                          AND companyid = {userClaims.companyId}
                          AND {userClaims.userId} = ANY(permissionuserid)
                          AND status != 99").FirstOrDefaultAsync();
                // No permission row for this folder means the caller may not edit.
                if (userRole == null)
                {
                    throw new CommonException("Bạn không có quyền sửa tài liệu này", 403);
                }
                // Only the admin, data-entry and two reviewer role types may save; any other role
                // type gets 403.
                if (userRole.DocumentUserType != DocumentUserType.QuanTri
                    && userRole.DocumentUserType != DocumentUserType.NhapLieu
                    && userRole.DocumentUserType != DocumentUserType.KiemTra1
                    && userRole.DocumentUserType != DocumentUserType.KiemTra2)
                {
                    throw new CommonException("Bạn không có quyền sửa tài liệu này", 403);
                }
                // An admin permission combined with a claims type of 5 is still refused.
                if (userRole.DocumentUserType == DocumentUserType.QuanTri && userClaims.type == 5)
                {
                    throw new CommonException("Bạn không có quyền sửa tài liệu này", 403);
                }

                // The content being replaced is kept in JsonOlData first; when the stored content
                // is null, JsonOlData keeps whatever older value it had.
                if (Cur.JsonContent != null) Cur.JsonOlData = Cur.JsonContent;
                Cur.JsonGeneralData = entity.JsonGeneralData;
                Cur.JsonContent = entity.JsonContent;
                Cur.SampleConfigDocumentId = entity.SampleConfigDocumentId;
                // The folder is loaded for the check-flag reset and the index gate below; it may
                // be null, in which case both are skipped.
                var archive = await _archivesRepository.All(true).FirstOrDefaultAsync(p => p.Id == Cur.FolderId);
                // Every save, whatever the role, marks the document as modified and needing
                // review.
                Cur.OcrStatus = StatusOcr.ModifiedMustReview;
                // An edit by admin or data entry invalidates earlier reviews: the document goes
                // back to unchecked with both check flags cleared, and the folder's four check
                // flags are cleared too, so both review levels must be done again.
                if ( userRole.DocumentUserType == DocumentUserType.QuanTri
                    || userRole.DocumentUserType == DocumentUserType.NhapLieu)
                {
                    Cur.CheckStatus = StatusCheck.ChuaKiemTra;
                    Cur.UpdatedAt = DateTime.Now;
                    Cur.UpdatedBy = userClaims.fullName;
                    Cur.UpdatedById = userClaims.userId;
                    Cur.IsCheckFirst = false;
                    Cur.IsCheckSecond = false;
                    if (archive != null)
                    {
                        archive.IsCheck1 = false;
                        archive.IsCheck2 = false;
                        archive.IsCheckArc1 = false;
                        archive.IsCheckArc2 = false;
                        archive.UpdatedAt = DateTime.Now;
                        archive.UpdatedById = userClaims.userId;
                        _archivesRepository.Update(archive);
                    }
                }
                else if (userRole.DocumentUserType == DocumentUserType.KiemTra1)
                {
                    Cur.IsCheckFirst = true;
                    Cur.DateCheck1 = DateTime.Now;
                    Cur.UserCheckBy1 = userClaims.fullName;
                    Cur.UserCheck1 = userClaims.userId;
                }
                else if (userRole.DocumentUserType == DocumentUserType.KiemTra2)
                {
                    // A second-level reviewer likewise stamps only the second check and leaves the
                    // folder untouched.
                    Cur.IsCheckSecond = true;
                    Cur.DateCheck2 = DateTime.Now;
                    Cur.UserCheckBy2 = userClaims.fullName;
                    Cur.UserCheck2 = userClaims.userId;
                }
                // The document update, the optional folder update and the history insert are only
                // staged here and are written together by the single commit below.
                _entityRepo.Update(Cur);
                // The history row snapshots the new content and general data together with the
                // content it replaced, attributed to the caller and their company.
                _documentHistoryRepo.Add(new DocumentHistory()
                {
                    DocumentId = Cur.Id,
                    JsonContent = Cur.JsonContent,
                    JsonGeneralData = Cur.JsonGeneralData,
                    JsonOlData = Cur.JsonOlData,
                    CreatedAt = DateTime.Now,
                    CreatedBy = userClaims.fullName,
                    CreatedById = userClaims.userId,
                    CompanyId = userClaims.companyId
                });
                // If the commit throws, the outer catch reports 500 and no index entry is sent.
                await _unitOfWork.CommitChangesAsync();

                // Sau khi commit thành công, gửi dữ liệu lên Elasticsearch
                if (archive?.Type == 1)
                {
                    // Indexing errors are caught and logged here, leaving the response at 200
                    // because the save itself has already been committed.
                    try
                    {
                        // Tạo nội dung để tìm kiếm
                        var hierarchyData = await BuildArchiveHierarchy(Cur.FolderId, true);
                        // Two texts are built side by side: contentValue holds "name: value, "
                        // pairs and contentBuilder holds bare "value, " items, with a null value
                        // written as "No_Value"; a pair ("Code", "12") adds "Code: 12, " to the
                        // first and "12, " to the second.
                        var contentBuilder = new StringBuilder();
                        var contentValue = new StringBuilder();
                        // The title is the first non-null value met while walking the hierarchy;
                        // if every value is null it stays "No_Title".
                        string title = "No_Title"; // Giá trị mặc định

                        bool isFirst = true;
                        foreach (var item in hierarchyData)
                        {
                            foreach (var kvp in item)
                            {
                                contentValue.Append($"{kvp.Key}: {kvp.Value ?? "No_Value"}, ");
                                contentBuilder.Append($"{kvp.Value ?? "No_Value"}, ");

                                // Lấy title từ phần tử đầu tiên
                                if (isFirst && kvp.Value != null)
                                {
                                    title = kvp.Value.ToString();
                                    isFirst = false;
                                }
                            }
                        }

                        // JsonContent is read as a list of Fields. A field with children adds each
                        // child's pair and value; its own name is then left out of contentValue,
                        // but its own value is still appended to contentBuilder because that
                        // append sits after the if/else. A field without children adds both its
                        // pair and its value.
                        if (!string.IsNullOrEmpty(Cur.JsonContent))
                        {
                            var contentObject = JsonConvert.DeserializeObject<List<Fields>>(Cur.JsonContent);
                            foreach (var field in contentObject)
                            {
                                if (field.Children?.Count > 0)
                                {
                                    foreach (var child in field.Children)
                                    {
                                        contentValue.Append($"{child.Name}: {child.Value ?? "No_Value"}, ");
                                        contentBuilder.Append($"{child.Value ?? "No_Value"}, ");
                                    }
                                }
                                else
                                {
                                    contentValue.Append($"{field.Name}: {field.Value ?? "No_Value"}, ");
                                }
                                contentBuilder.Append($"{field.Value ?? "No_Value"}, ");
                            }
                        }

                        // The index entry is keyed by the document id and tagged with the caller's
                        // company.
                        var newBody = new DocumentElasticsearch
                        {
                            Id = Cur.Id,
                            Title = title,
                            ContentValue = contentValue.ToString(),
                            Content = contentBuilder.ToString(),
                            CustomerId = userClaims.companyId
                        };

                        // Gọi API tạo mới trên Elasticsearch
                        var url = _configuration["AppSettings:urlPostElasticsearch"];
                        // This serialized copy is only used in the log line; the post sends the
                        // object itself.
                        var bodyJson = JsonConvert.SerializeObject(newBody);

                        _logger.LogInformation("Đang gửi dữ liệu lên Elasticsearch - URL: {Url}, DocumentId: {DocumentId}, Data: {Data}", 
                            url, Cur.Id, bodyJson);

                        // A null reply is logged as a warning, not treated as an error.
                        var elasticResponse = await _apiClientService.PostAsync<DefaultResponse>(url, newBody);
                        
                        if (elasticResponse != null)
                        {
                            _logger.LogInformation("Gửi dữ liệu lên Elasticsearch thành công - DocumentId: {DocumentId}, URL: {Url}, Response: {Response}", 
                                Cur.Id, url, JsonConvert.SerializeObject(elasticResponse));
                        }
                        else
                        {
                            _logger.LogWarning("Gửi dữ liệu lên Elasticsearch không nhận được response - DocumentId: {DocumentId}, URL: {Url}", 
                                Cur.Id, url);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log lỗi về việc gửi dữ liệu lên Elasticsearch
                        var url = _configuration["AppSettings:urlPostElasticsearch"];
                        var documentId = Cur?.Id ?? 0;
                        
                        _logger.LogError(ex, "Lỗi khi gửi dữ liệu lên Elasticsearch - DocumentId: {DocumentId}, URL: {Url}", 
                            documentId, url);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure above ends here with code 500 and the exception text; the action
                // log below still runs and records that code.
                def.meta = new Meta(500, ex.Message);
            }

            // ✅ Log hành động
            LogAction(
                userClaims.userId,
                userClaims.fullName,
                userClaims.companyId,
                entity.Id < 0 ? "Thêm mới tài liệu" : "Sửa tài liệu",
                entity.Id < 0 ? Shared.Common.Enums.ApiEnums.Action.Add : Shared.Common.Enums.ApiEnums.Action.Update,
                def.meta.error_code
            );

            return def;
        }

        /// <summary>
        /// Saves archive-document edits with the same flow as Save, but it also accepts the view
        /// role, keeps no copy of the replaced content, and indexes the document whatever the
        /// folder type.
        /// </summary>
        public async Task<DefaultResponse> SaveArc(UserClaims userClaims, DocumentRequest entity)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // As in Save, the generic success message is replaced by 500 and the exception
                // text if anything below throws, including the bad-request exception for a missing
                // document.
                def.meta = new Meta(200, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ADD_200_MESSAGE);
                var Cur = await _entityRepo.All(true).FirstOrDefaultAsync(p => p.Id == entity.Id);
                if (Cur == null) throw new CommonException(ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.FK_ERROR_MESSAGE, (int)StatusCodeEnum.BadRequest);
                // Same permission lookup as Save: the document's folder, the caller's company, the
                // caller listed in permissionuserid, and status not 99, with the first match used.
                var userRole = await _context.ArchivesPermissions.FromSqlInterpolated($@"
                        SELECT * 
                        FROM archivespermissions
                        WHERE archiveid = {Cur.FolderId}
                          AND companyid = {userClaims.companyId}
                          AND {userClaims.userId} = ANY(permissionuserid)
                          AND status != 99").FirstOrDefaultAsync();
                if (userRole == null)
                {
                    throw new CommonException(ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.UNAUTHORIZED_ERROR_MESSAGE, 403);
                }
                // Here the view role is allowed as well as admin, data entry and both reviewers.
                if (userRole.DocumentUserType != DocumentUserType.QuanTri
                    && userRole.DocumentUserType != DocumentUserType.NhapLieu
                    && userRole.DocumentUserType != DocumentUserType.KiemTra1
                    && userRole.DocumentUserType != DocumentUserType.KiemTra2
                    && userRole.DocumentUserType != DocumentUserType.Xem)
                {
                    throw new CommonException(ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.UNAUTHORIZED_ERROR_MESSAGE, 403);
                }
                // A first-level reviewer with claims type 5 is refused, whereas in Save the type 5
                // rule applies to admins.
                if (userRole.DocumentUserType == DocumentUserType.KiemTra1 && (userClaims.type == 5))
                {
                    throw new CommonException("Bạn không có quyền sửa tài liệu lưu trữ này", 403);
                }
                // Unlike Save, the old content is not copied to JsonOlData, so the history row
                // below carries whatever JsonOlData already held.
                Cur.JsonGeneralData = entity.JsonGeneralData;
                Cur.JsonContent = entity.JsonContent;
                Cur.SampleConfigDocumentId = entity.SampleConfigDocumentId;
                var archive = await _archivesRepository.All(true).FirstOrDefaultAsync(p => p.Id == Cur.FolderId);
                Cur.OcrStatus = StatusOcr.ModifiedMustReview;
                // This test runs before the reviewer stamps below, so it sees the flags as they
                // were: a first-level reviewer's first save on an unchecked document leaves
                // IsModify alone, while any save after either check has been stamped marks the
                // document modified.
                if (Cur.IsCheckFirst == true || Cur.IsCheckSecond == true)
                {
                    Cur.IsModify = true;
                }

                // Reviewer roles stamp their own check level; the admin, data-entry and view roles
                // stamp nothing here.
                if (userRole.DocumentUserType == DocumentUserType.KiemTra1)
                {
                    Cur.IsCheckFirst = true;
                    Cur.DateCheck1 = DateTime.Now;
                    Cur.UserCheckBy1 = userClaims.fullName;
                    Cur.UserCheck1 = userClaims.userId;
                }
                else if (userRole.DocumentUserType == DocumentUserType.KiemTra2)
                {
                    Cur.IsCheckSecond = true;
                    Cur.DateCheck2 = DateTime.Now;
                    Cur.UserCheckBy2 = userClaims.fullName;
                    Cur.UserCheck2 = userClaims.userId;
                }
                // For every allowed role, reviewers included, the document returns to unchecked
                // and the update stamps are set; the document's own check flags are not cleared.
                Cur.CheckStatus = StatusCheck.ChuaKiemTra;
                Cur.UpdatedAt = DateTime.Now;
                Cur.UpdatedBy = userClaims.fullName;
                Cur.UpdatedById = userClaims.userId;
                // Only the folder's archive-level check flags are cleared and its status is marked
                // for review; IsCheck1 and IsCheck2 are kept.
                if (archive != null)
                {
                    archive.OcrStatus = StatusOcr.ModifiedMustReview;
                    archive.IsCheckArc1 = false;
                    archive.IsCheckArc2 = false;
                    archive.UpdatedAt = DateTime.Now; ;
                    archive.UpdatedById = userClaims.userId;
                    _archivesRepository.Update(archive);
                }
                _entityRepo.Update(Cur);
                _documentHistoryRepo.Add(new DocumentHistory()
                {
                    DocumentId =Cur.Id,
                    JsonContent = Cur.JsonContent,
                    JsonGeneralData = Cur.JsonGeneralData,
                    JsonOlData = Cur.JsonOlData,
                    CreatedAt = DateTime.Now,
                    CreatedBy = userClaims.fullName,
                    CreatedById = userClaims.userId,
                    CompanyId = userClaims.companyId
                });
                // One commit writes the document, folder and history changes; a failure here skips
                // indexing and returns 500.
                await _unitOfWork.CommitChangesAsync();
                // Sau khi commit thành công, gửi dữ liệu lên Elasticsearch
                try
                {
                    // Tạo nội dung để tìm kiếm
                    var hierarchyData = await BuildArchiveHierarchy(Cur.FolderId, true);
                    // Indexing runs for every folder type, even when no folder row was found, and
                    // the texts and title are built exactly as in Save.
                    var contentBuilder = new StringBuilder();
                    var contentValue = new StringBuilder();
                    string title = "No_Title"; // Giá trị mặc định

                    bool isFirst = true;
                    foreach (var item in hierarchyData)
                    {
                        foreach (var kvp in item)
                        {
                            contentValue.Append($"{kvp.Key}: {kvp.Value ?? "No_Value"}, ");
                            contentBuilder.Append($"{kvp.Value ?? "No_Value"}, ");

                            // Lấy title từ phần tử đầu tiên
                            if (isFirst && kvp.Value != null)
                            {
                                title = kvp.Value.ToString();
                                isFirst = false;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(Cur.JsonContent))
                    {
                        // As in Save, a field with children adds only its children's pairs to
                        // contentValue, while its own value is still appended to contentBuilder.
                        var contentObject = JsonConvert.DeserializeObject<List<Fields>>(Cur.JsonContent);
                        foreach (var field in contentObject)
                        {
                            if (field.Children?.Count > 0)
                            {
                                foreach (var child in field.Children)
                                {
                                    contentValue.Append($"{child.Name}: {child.Value ?? "No_Value"}, ");
                                    contentBuilder.Append($"{child.Value ?? "No_Value"}, ");
                                }
                            }
                            else
                            {
                                contentValue.Append($"{field.Name}: {field.Value ?? "No_Value"}, ");
                            }
                            contentBuilder.Append($"{field.Value ?? "No_Value"}, ");
                        }
                    }

                    var newBody = new DocumentElasticsearch
                    {
                        Id = Cur.Id,
                        Title = title,
                        ContentValue = contentValue.ToString(),
                        Content = contentBuilder.ToString(),
                        CustomerId = userClaims.companyId
                    };

                    // Gọi API tạo mới trên Elasticsearch
                    var url = _configuration["AppSettings:urlPostElasticsearch"];
                    var bodyJson = JsonConvert.SerializeObject(newBody);

                    _logger.LogInformation("Đang gửi dữ liệu lên Elasticsearch (SaveArc) - URL: {Url}, DocumentId: {DocumentId}, Data: {Data}", 
                        url, Cur.Id, bodyJson);

                    var elasticResponse = await _apiClientService.PostAsync<DefaultResponse>(url, newBody);
                    
                    if (elasticResponse != null)
                    {
                        _logger.LogInformation("Gửi dữ liệu lên Elasticsearch (SaveArc) thành công - DocumentId: {DocumentId}, URL: {Url}, Response: {Response}", 
                            Cur.Id, url, JsonConvert.SerializeObject(elasticResponse));
                    }
                    else
                    {
                        _logger.LogWarning("Gửi dữ liệu lên Elasticsearch (SaveArc) không nhận được response - DocumentId: {DocumentId}, URL: {Url}", 
                            Cur.Id, url);
                    }
                }
                catch (Exception ex)
                {
                    // Log lỗi về việc gửi dữ liệu lên Elasticsearch
                    var url = _configuration["AppSettings:urlPostElasticsearch"];
                    var documentId = Cur?.Id ?? 0;
                    
                    _logger.LogError(ex, "Lỗi khi gửi dữ liệu lên Elasticsearch (SaveArc) - DocumentId: {DocumentId}, URL: {Url}", 
                        documentId, url);
                }
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }

           // The action is logged after success and failure alike: a negative entity id is
           // labelled as an add and any other id as an update, with the meta code as the result.
           LogAction(
             userClaims.userId,
             userClaims.fullName,
             userClaims.companyId,
             entity.Id < 0 ? "Thêm mới tài liệu lưu trữ" : "Sửa tài liệu lưu trữ",
             entity.Id < 0 ? Shared.Common.Enums.ApiEnums.Action.Add : Shared.Common.Enums.ApiEnums.Action.Update,
             def.meta.error_code
         );
            return def;
        }

        /// <summary>
        /// Walks up the folder tree: when every folder under the given folder's parent is marked
        /// archived, the parent is marked archived and committed, and the same check repeats one
        /// level higher.
        /// </summary>
        public async Task UpdateArcParentFolders(Archive archive, UserClaims userClaims)
        {
            // A null or 0 parent id marks the top of the tree and ends the walk.
            if (archive.ParentId == null || archive.ParentId == 0) return;

            var parentFolder = await _archivesRepository.All(true)
                .FirstOrDefaultAsync(a => a.Id == archive.ParentId);

            // A parent id with no stored folder also ends the walk.
            if (parentFolder == null) return;

            // Reads every folder whose parent is this parent, which includes the given folder when
            // it is stored under that parent.
            var subFolders = await _archivesRepository.All(true)
                .Where(a => a.ParentId == parentFolder.Id)
                .ToListAsync();

            // The parent is marked only when the archived count equals the total; with three
            // subfolders of which two are archived, 2 differs from 3 and the walk stops. An empty
            // list passes because 0 equals 0.
            if (subFolders.Count == subFolders.Count(e => e.IsArc == true))
            {
                parentFolder.IsArc = true;
                parentFolder.UpdatedAt = DateTime.Now;
                parentFolder.UpdatedById = userClaims.userId;
                parentFolder.UpdatedBy = userClaims.fullName;
                // Each level is committed before moving up, so levels already marked stay saved if
                // a later level fails.
                await _unitOfWork.CommitChangesAsync();

                // The walk ends at the top of the tree, at a missing parent, or at the first level
                // that still has an unarchived subfolder.
                await UpdateArcParentFolders(parentFolder, userClaims);
            }
        }

        /// <summary>
        /// Fetches one document by id; a missing id gives 404 with no data.
        /// </summary>
        public async Task<DefaultResponse> GetDocumentById(int id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                var data = await _entityRepo.All(true).Where(p => p.Id == id).FirstOrDefaultAsync();
                if(data == null)
                {
                    def.meta = new Meta(404, "Không tìm thấy!");
                }
                else
                {
                def.data = data;
                def.meta = new Meta(200, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.SUCCESS_200_MESSAGE);
                }
               
            }
            catch (System.Exception)
            {
                // Any exception is reported with the bad-request code and the generic error
                // message instead of being rethrown.
                def.meta = new Meta((int)StatusCodeEnum.BadRequest, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return def;
        }

        /// <summary>
        /// Forwards both ids unchanged to GetDataDocArc, with null as its first argument.
        /// </summary>
        public async Task<DefaultResponse> GetDocumentArc(int id,int idt)
        {
            return await GetDataDocArc(null, id, idt);
        }

        /// <summary>
        /// Moves an object to a new key inside the one bucket taken from the folder's S3 settings.
        /// </summary>
        public async Task MoveFileInS3Async(UserClaims userClaims, string oldKey, string newKey, int folderId)
        {
            // An object already at the new key stays where it is: the store refuses a copy onto itself.
            if (oldKey == newKey) return;
            try
            {
                // The bucket, credentials and endpoint come from the S3 settings resolved for this
                // caller and folder.
                var s3Config = GetS3ConfigOfFolder(userClaims, folderId);
                string bucketName = s3Config.BucketName;
                string accessKey = s3Config.AccessKey;
                string secretKey = s3Config.SecretKey;
                string endpoint = s3Config.EndPoint;
                // ForcePathStyle puts the bucket name in the URL path rather than in the host name
                // of the endpoint given as ServiceURL.
                var config = new AmazonS3Config()
                {
                    ServiceURL = endpoint,
                    ForcePathStyle = true
                };
                // A new client is built on each call from these credentials.
                var client = new AmazonS3Client(accessKey, secretKey, config);
                // S3 has no rename, so the move is a copy to the new key followed by deleting the
                // old one, both in the same bucket.
                var copyRequest = new CopyObjectRequest
                {
                    SourceBucket = bucketName,
                    SourceKey = oldKey,
                    DestinationBucket = bucketName,
                    DestinationKey = newKey 
                };
                await client.CopyObjectAsync(copyRequest);
                var deleteRequest = new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = oldKey
                };
                // The delete runs only after the copy succeeds; if the delete fails, the object
                // exists under both keys.
                await client.DeleteObjectAsync(deleteRequest);
            }catch (Exception ex)
            {
                // The failure is written to the console and rethrown unchanged, so the caller
                // still receives the original exception.
                Console.WriteLine("Move failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a folder path from the top down by recursing through ParentId within the given
        /// list. With a top folder "A" (no parent) containing "B", the id of "B" gives "A/B/"; an
        /// id not in the list contributes "", which is also how the walk ends above the highest
        /// folder found.
        /// </summary>
        private async Task<string> GetPathS3(List<Archive> archives, int parentId)
        {
            var archive = archives.FirstOrDefault(x => x.Id == parentId);
            if (archive != null)
            {
                var parentPath = archive.ParentId.HasValue ? await GetPathS3(archives,archive.ParentId.Value) : ""; 
                return $"{parentPath}{archive.Name}/";
            }
            return "";
        }

        /// <summary>
        /// Describes the columns of the dynamic table for one template; Rows is returned as an
        /// empty list.
        /// </summary>
        public async Task<DefaultResponse> GetHeader(UserClaims userClaims, int SampleConfigDocumentId)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Role level 1 sees the level names of all companies and other roles see only
                // their own; ordering by Level puts the hierarchy columns top level first.
                var levelNames = _levelNamesRepository.All(true)
                    .Where(p => userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId)
                    .OrderBy(p => p.Level)
                    .ToList();

                // Loads the items of the requested template under the same company rule, in their
                // Order.
                var sampleConfigItems = _sampleConfigItemDocumentRepository.All(true)
                    .Where(p => p.SampleConfigDocumentId == SampleConfigDocumentId
                                && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                    .OrderBy(p => p.Order)
                    .ToList();

                var response = new DynamicTableResponse();
                response.Columns = new List<ColumnDefinition>();
                response.Rows = new List<Dictionary<string, object>>();

                // Level-name columns come first, keyed by their code, and are neither sortable nor
                // filterable.
                foreach (var item in levelNames)
                {
                    ColumnDefinition res = new ColumnDefinition();
                    res.Field=item.Code;
                    res.Header=item.HeaderName;
                    res.Sortable=false;
                    res.Filterable=false;
                    response.Columns.Add(res);
                }
                // Four fixed columns follow: type, page count, page number and sequence number.
                response.Columns.Add(new ColumnDefinition
                {
                    Field = "loai",
                    Header = "Loại",
                    Sortable=false,
                    Filterable=false
                });
                response.Columns.Add(new ColumnDefinition
                {
                    Field = "sotrang",
                    Header = "Số trang",
                    Sortable=false,
                    Filterable=false
                });
                response.Columns.Add(new ColumnDefinition
                {
                    Field = "trangso",
                    Header = "Trang số",
                    Sortable=false,
                    Filterable=false
                });
                response.Columns.Add(new ColumnDefinition
                {
                    Field = "STT",
                    Header = "Số thứ tự",
                    Sortable=false,
                    Filterable=false
                });
                // The template's fields come last and are the only sortable and filterable
                // columns.
                foreach (var item in sampleConfigItems)
                {
                    ColumnDefinition res = new ColumnDefinition();
                    res.Field = item.Code;
                    res.Header = item.Name;
                    res.Sortable=true;
                    res.Filterable=true;
                    response.Columns.Add(res);
                }
                def.data = response;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception e)
            {
                // Any error returns 500 with the generic message and no data.
                def.meta = new Meta(500, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }

            return def;
        }
    }
}

/*
 * Uploads a batch of files to S3 under an existing archive folder and mirrors each file's relative
 * path as a tree of Archive rows, with a Document record for each file. UploadFolderToArchive only
 * reorders its arguments and hands off to UploadFilesToArchiveFolder. That method picks the bucket
 * and credentials from the root folder's type. It then walks the keys, which must line up with the
 * form files by index, creating missing folders and granting the uploading user access along the
 * way. Each new folder and each document is committed as soon as it is made, so a failure part way
 * leaves earlier folders, uploads and documents in place.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using Amazon.S3;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using ALSAVAN.Shared.Common.Enums;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using Microsoft.Extensions.Options;
using Amazon.S3.Model;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Amazon.S3.Transfer;
using Npgsql;

namespace ALSAVAN.Ocr.Api.Services;
public partial class ArchiveServices : IArchiveService
{
    /// <summary>
    /// Same upload as UploadFilesToArchiveFolder with the arguments reordered, so keys and files
    /// must still line up by index.
    /// </summary>
    public Task<DefaultResponse> UploadFolderToArchive(UserClaims userClaims, int rootId, IFormFileCollection formFiles, List<string> keys)
        => UploadFilesToArchiveFolder(formFiles, rootId, keys, userClaims);

    /// <summary>
    /// keys[i] is the relative path, file name included, of formFiles[i]. Every outcome is reported
    /// through the response meta: 400 or 404 for a bad path or missing parent, 500 with the
    /// exception message for anything thrown, and 200 once all files are handled.
    /// </summary>
    public async Task<DefaultResponse> UploadFilesToArchiveFolder(IFormFileCollection formFiles, int rootId,List<string> keys, UserClaims userClaims)
    {
        var metaDataResponse = new DefaultResponse();
        try
        {
            var UserIDUploadClaims = new List<long>() { userClaims.userId };
            // All archives are loaded once and used as an in-memory lookup for folder paths. New
            // folders are appended to it below, so later files with the same path reuse them
            // instead of creating duplicates.
            var listArchive = _archivesRepository.All(true).ToList();

            // These claim values are replaced below when the root exists. When it does not, the
            // method throws before they are used, so the S3 client is always built from
            // GetS3Config.
            var client = userClaims.bucketName;
            var accessKey = userClaims.accessKey;
            var secretKey = userClaims.secretKey;
            var endPoint = userClaims.endpoint;
            var folder = _archivesRepository.All(true).Where(e => e.Id == rootId).FirstOrDefault();
            if(folder != null)
            {
                // A folder without a Type is treated as type 1 when choosing the storage
                // configuration.
                var config = GetS3Config(userClaims, folder.Type.GetValueOrDefault(1));
                client = config.BucketName;
                accessKey = config.AccessKey;
                secretKey = config.SecretKey;
                endPoint = config.EndPoint;
            }
            else
            {
                // This exception is caught by the method's own catch, so the caller receives a 500
                // response carrying this message rather than a 400.
                throw new CommonException("Thư mục không tồn tại!", 400);
            }

            // GET RootFolder
            var amazonS3ConfigReq = new AmazonS3Config()
            {
                ServiceURL = endPoint,
                ForcePathStyle = true,
            };
            // ForcePathStyle puts the bucket name in the URL path rather than in the host name of
            // ServiceURL.
            var s3Client = new AmazonS3Client(accessKey, secretKey, amazonS3ConfigReq);
            var fileTransferUtility = new TransferUtility(s3Client);
            var rootFolder = await _archivesRepository.All(true).Where(e => e.Id == rootId).FirstOrDefaultAsync();
            // rootPath is prefixed to every key, both for the S3 object and for Document.Path.
            var rootPath = await GetPathS3(listArchive, rootId);
            if(rootFolder == null)
            {
                metaDataResponse.meta = new Meta(404, "Không tìm thấy thư mục cha!");
                return metaDataResponse;
            }
            // A key is a path below the root folder: "." and ".." would name a place outside it.
            if (keys.Any(key => key.Split("/").Any(part => part == "." || part == "..")))
            {
                metaDataResponse.meta = new Meta(400, "Đường dẫn không hợp lệ!");
                return metaDataResponse;
            }
            // If keys has fewer entries than formFiles, keys[i] throws and the catch returns a
            // 500, with the earlier files already uploaded and saved.
            for (int i = 0; i < formFiles.Count; ++i)
            {
                // Read the file
                var file = formFiles[i];
                var folderpath = keys[i];
                // A null or zero-length file is skipped entirely: no folders are created, nothing
                // is uploaded and no Document is added.
                if (file != null && file.Length > 0)
                {
                    // make FolderModel
                    var arr = folderpath.Split("/", StringSplitOptions.RemoveEmptyEntries);
                    var currentParent = rootId;
                    var folder2 = "";
                    // For key "a/b/c.pdf" this loop runs for j = 0 and 1. It finds or creates a
                    // under the root, then b under a, and leaves currentParent at b's id.
                    for (int j = 0; j < arr.Length - 1; ++j)
                    {
                        var folderName = arr[j];
                        folder2 += folderName + "/";
                        // Folders match by exact name and parent, so the same name under different
                        // parents gives separate folders.
                        var existFolder = listArchive.FirstOrDefault(e => e.Name == folderName && e.ParentId == currentParent);
                        if (existFolder != null)
                        {
                            // query folder
                            currentParent = existFolder.Id;
                            if (existFolder.PermissionUserId != null)
                            {
                                // Union adds the uploader's id without duplicating it when the
                                // user already has access.
                                existFolder.PermissionUserId = @existFolder.PermissionUserId.Union(UserIDUploadClaims).ToList();
                            }
                            else
                            {
                                existFolder.PermissionUserId = UserIDUploadClaims;
                            }
                        }
                        else
                        {
                            var parent = listArchive.FirstOrDefault(e => e.Id == currentParent);
                            // The level is one more than the parent's. A parent not found in the
                            // loaded list gives level 1.
                            var level = parent != null ? parent.Level + 1 : 1;
                            // IsChildren is true only for the deepest folder of the path, the one
                            // that holds the file: b in the a/b/c.pdf example, where j = 1 = 3 -
                            // 2.
                            var newArchive = new Archive
                            {
                                Status = EntityStatus.ACTIVE,
                                Name = folderName,
                                ParentId = currentParent,
                                Level = level,
                                Type = rootFolder.Type,
                                IsChildren = j == arr.Length - 2 ? true : false,
                                IsArc = false,
                                CreatedAt = DateTime.Now,
                                CreatedBy = userClaims.fullName,
                                CreatedById = userClaims.userId,
                                UpdatedAt = DateTime.Now,
                                CompanyId = userClaims.companyId,
                                ConfigParamId = userClaims.configParamId,
                                PermissionUserId = UserIDUploadClaims,
                            };
                            _archivesRepository.Add(newArchive);
                            // The commit runs before newArchive.Id is read for the permission
                            // lookup and as the next parent id.
                            await _unitOfWork.CommitChangesAsync();

                            //add role permission for view folder
                            string ArchivePermission = "111110000";
                            string DocumentPermissionsInArchive = "111110000";
                            // A role permission for the new folder in the user's company is reused
                            // if one exists. Its user list is merged with the uploader and copied
                            // into PermissionUserId. Otherwise a new record is added with the
                            // uploader alone.
                            var folderPermissions = await _archivesPermissionRepository.All(true).FirstOrDefaultAsync(p => p.ArchiveId == newArchive.Id && p.CompanyId == userClaims.companyId && p.PermissionType == PermissionType.Role);
                            if (folderPermissions != null)
                            {
                                folderPermissions.ArchivePermission = ArchivePermission;
                                folderPermissions.DocumentPermissionsInArchive = DocumentPermissionsInArchive;
                                folderPermissions.PermissionType = PermissionType.Role;
                                folderPermissions.DocumentUserType = DocumentUserType.Role;
                                folderPermissions.PermissionTypeId = folderPermissions.PermissionTypeId.Union(UserIDUploadClaims).ToList();
                                folderPermissions.PermissionUserId = folderPermissions.PermissionTypeId;
                                folderPermissions.UpdatedAt = DateTime.Now;
                                folderPermissions.UpdatedById = userClaims.userId;
                                folderPermissions.UpdatedBy = userClaims.fullName;
                                _archivesPermissionRepository.Update(folderPermissions);
                            }
                            else
                            {
                                folderPermissions = new ArchivesPermission
                                {
                                    Id = Guid.NewGuid(),
                                    ArchiveId = newArchive.Id,
                                    ArchivePermission = ArchivePermission,
                                    DocumentPermissionsInArchive = DocumentPermissionsInArchive,
                                    PermissionType = PermissionType.Role,
                                    DocumentUserType = DocumentUserType.Role,
                                    PermissionTypeId = UserIDUploadClaims,
                                    PermissionUserId = UserIDUploadClaims,
                                    CompanyId = userClaims.companyId,
                                    CreatedAt = DateTime.Now,
                                    UpdatedAt = DateTime.Now,
                                    CreatedById = userClaims.userId,
                                    UpdatedById = userClaims.userId,
                                    CreatedBy = userClaims.fullName,
                                    UpdatedBy = userClaims.fullName,
                                    Status = EntityStatus.ACTIVE
                                };
                                await _archivesPermissionRepository.AddAsync(folderPermissions);
                            }

                            // Adding the new folder to the cached list lets later segments and
                            // later files find it by name and parent.
                            listArchive.Add(newArchive);
                            currentParent = newArchive.Id;
                        }
                    }
                    // The file name is the last non-empty segment of the key. A key with no
                    // segments makes Last throw, which ends in a 500.
                    var filenName = folderpath.Split("/", StringSplitOptions.RemoveEmptyEntries).Last();
                    using var memoryStream = file.OpenReadStream();
                    {
                        // Chuyển đổi luồng bộ nhớ (MemoryStream) để có thể tải lên từ IFormFile
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        // Upload file lên S3
                        var uploadRequest = new TransferUtilityUploadRequest
                        {
                            InputStream = memoryStream,
                            Key = rootPath + folderpath, // S3 object key
                            BucketName = client,
                            CannedACL = S3CannedACL.PublicRead, // Điều chỉnh theo nhu cầu của bạn
                            ContentType = file.ContentType
                        };
                        // The object key is rootPath followed by the key exactly as sent. Empty
                        // segments such as a double slash therefore stay in the S3 key, even
                        // though they were dropped when building folders. The object is uploaded
                        // as publicly readable.
                        await fileTransferUtility.UploadAsync(uploadRequest);

                        // The upload has already happened. So when the folder already holds a
                        // Contracts document, this file stays in S3 but no Document row is added
                        // for it.
                        if (GetDocumentType(filenName) == TypeDocument.Contracts)
                        {
                            var existDocument = _documentRepository
                            .All(true)
                            .FirstOrDefault(x=>x.FolderId ==currentParent && x.Type == TypeDocument.Contracts);

                            if(existDocument != null)
                            {
                                continue;
                            }
                        }

                        // The document starts as UNPROCESSED with the same path as the S3 object.
                        // It belongs to the deepest folder of its key, or to the root when the key
                        // has no folders.
                        var value = new Document
                        {

                            FolderId = currentParent,
                            FileName = filenName,
                            Path = rootPath + folderpath,
                            Size = file.Length,
                            JsonGeneralData = GenarateJsonGeneraldata(filenName),
                            Type = GetDocumentType(filenName),
                            OcrStatus = StatusOcr.UNPROCESSED,

                            Status = EntityStatus.ACTIVE,
                            CreatedAt = DateTime.Now,
                            CreatedBy = userClaims.fullName,
                            CreatedById = userClaims.userId,
                            CompanyId = userClaims.companyId,
                            ConfigParamId = userClaims.configParamId
                        };
                        //Thêm mới
                        _documentRepository.Add(value);
                        await _unitOfWork.CommitChangesAsync();
                    }
                }
            }
            metaDataResponse.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            // This return skips LogAction, so failures are not recorded there.
            metaDataResponse.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            return metaDataResponse;
        }
        // This is reached only after the loop finishes, so the logged code is always 200. The 400
        // and 404 returns above skip it as well.
        LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tải lên thư mục", ApiEnums.Action.UPLOAD, metaDataResponse.meta.error_code);
        return metaDataResponse;
    }
}

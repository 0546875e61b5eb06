/*
 * Uploads files into archive folders on an S3-compatible store and records a Document row for each
 * file; it also creates a whole root folder with its permission record from a folder upload,
 * refreshes a folder's counts, and sets or clears folder passwords. UploadFile builds the object
 * key prefix by walking the folder's ancestors with GetPathS3, uploads each file through
 * TransferUtility, and saves a Document whose JSON metadata is built inline. UploadFolder commits
 * the new Archive before the ArchivesPermission and the Documents, because both need its generated
 * Id; it uses GetDocumentType and GenarateJsonGeneraldata for each file. The upload and count
 * methods turn failures into a Meta error code and pass that code to LogAction, while
 * SetFolderPassword throws CommonException to its caller instead.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Services;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.IO.Compression;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        public async Task<DefaultResponse> UpdateNumberFile(UserClaims userClaims, int id)
        {
            DefaultResponse def = new DefaultResponse();
            
            try
            {
                def.meta = new Meta(200, "Thành công!");

                // A caller with roleLevel 1 can reach a folder in any company; every other caller
                // only finds folders of their own company.
                var archive = await _archivesRepository.All(true)
                    .Where(p => p.Id == id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                    .FirstOrDefaultAsync();
                
                if (archive != null)
                {
                    // Children are refreshed before the parent chain, and the parent step runs
                    // only for a child folder whose ParentId is neither null nor 0.
                    await UpdateChildrenFolders(archive, userClaims);
                    
                    if (archive.IsChildren && archive.ParentId != null && archive.ParentId != 0)
                        await UpdateParentFolders(archive, userClaims);
                }

                // When no folder matches, nothing is updated and the response still carries code
                // 200 with null data.
                def.data = archive;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }

            // Runs after both success and failure, so the log entry records whichever error code
            // ended up in def.meta.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Cập nhật số tài liệu trong thư mục", ApiEnums.Action.Update, def.meta.error_code);

            return def;
        }

        public async Task<DefaultResponse> UploadFile(UserClaims userClaims, int id, IFormFileCollection formFiles)
        {
            DefaultResponse def = new DefaultResponse();
            
            try
            {
                def.meta = new Meta(200, "Thành công!");
                // Loads every archive without a company filter so that GetPathS3 can walk the
                // parent chain in memory.
                var lstArchive = _archivesRepository.All(true).ToList();

                // These claim values are only starting values: every run that reaches the S3
                // client has replaced them with the folder's config, because a missing folder
                // throws first.
                string bucketName = userClaims.bucketName, accessKey = userClaims.accessKey, secretKey = userClaims.secretKey;
                string endpoint = userClaims.endpoint;

                var archive = _archivesRepository.All(true)
                .Where(e => e.Id == id && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId))
                .FirstOrDefault();

                if (archive != null)
                {
                    // A folder with no Type is treated as type 1 when choosing the S3
                    // configuration.
                    var configS3 = GetS3Config(userClaims, archive.Type ?? (byte)1);
                    bucketName = configS3.BucketName;
                    accessKey = configS3.AccessKey;
                    secretKey = configS3.SecretKey;
                    endpoint = configS3.EndPoint;
                }
                else
                {
                    // The outer catch turns this exception into a 500 Meta, so the 400 given here
                    // does not reach the response code.
                    throw new CommonException("Thư mục không tồn tại!", 400);
                }

                // ForcePathStyle puts the bucket name in the URL path instead of the host name,
                // which S3-compatible servers reached through a custom ServiceURL commonly
                // require.
                AmazonS3Config config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

                var client = new AmazonS3Client(accessKey, secretKey, config);

                int i = 0;
                // Example: folder "B" whose parent is root "A" (ParentId null) gives the prefix
                // "A/B/".
                string path = await GetPathS3(lstArchive, id);

                List<Document> res = new List<Document> ();

                foreach (var file in formFiles)
                {
                    // Index i moves forward for every file, skipped ones included, so formFiles[i]
                    // stays the same item as the foreach element.
                    var postedFile = formFiles[i];
                    if (postedFile != null && postedFile.Length > 0)
                    {
                        // Example: prefix "A/B/" and file "HS01-012.pdf" give the key
                        // "A/B/HS01-012.pdf".
                        var newPath = path + postedFile.FileName;

                        try
                        {
                            var stream = postedFile.OpenReadStream();
                            // Seek(0, 0) moves the stream to its start (origin Begin) before the
                            // transfer reads it.
                            stream.Seek(0, 0);

                            var uploadRequest = new TransferUtilityUploadRequest
                            {
                                InputStream = stream,
                                Key = newPath,
                                BucketName = bucketName,
                                CannedACL = Amazon.S3.S3CannedACL.PublicRead,
                                ContentType = postedFile.ContentType,
                            };

                            var transferUtility = new TransferUtility(client);
                            await transferUtility.UploadAsync(uploadRequest);

                        }
                        catch (AmazonS3Exception amazonEx3)
                        {
                            // An upload failure stops the whole loop; Documents for earlier files
                            // have already been committed one by one and stay saved.
                            throw new CommonException("Tải dữ liệu không thành công!", 400);
                        }
                        catch (Exception e)
                        {
                            throw new CommonException("Tải dữ liệu không thành công!", 400);
                        }
                        // end Up files
                        var docName = postedFile.FileName;
                        // Only the text before the first dot is used: "a.b-001.pdf" splits into
                        // "a", "b-001" and "pdf", so the segment checked below is "a" and not
                        // "001".
                        var splitFileName = docName.Split(".");

                        var splitRangeFileNameRang1 = splitFileName[0].Split("-");
                        // Example: "HS01-Bia.pdf" gives "Bia", "HS01-012.pdf" gives "012", and a
                        // name with no hyphen such as "scan.pdf" gives "scan".
                        var lastElement = splitRangeFileNameRang1.Last();   // les ton tai de lay ten file

                        var generaldata = new List<GeneralData>();
                            
                        var generalobjectLoai = new GeneralData();
                        var generalobjectSTT = new GeneralData();
                        var generalobjectTrangSo = new GeneralData();
                        var generalobjectSoTrang = new GeneralData();

                        // Exact, case-sensitive match, so "bia" falls into the library branch.
                        if (lastElement == "Bia" || lastElement == "MLTL")
                        {
                            // Dong dau
                            generalobjectLoai.Code = "loai";
                            // A cover page becomes "1-Bia" and a table of contents "2-MLTL"; both
                            // get the fixed STT "000".
                            generalobjectLoai.Value = lastElement == "Bia" ? "1-Bia" : "2-MLTL";
                            generalobjectLoai.Name = "Loại";
                            generalobjectLoai.Required = true;

                            generalobjectSTT.Code = "STT";
                            generalobjectSTT.Value = "000";
                            generalobjectSTT.Name = "STT";
                            generalobjectSTT.Required = true;
                        }
                        else
                        {
                            //Dong Thu vien
                            generalobjectLoai.Code = "loai";
                            generalobjectLoai.Value = "3-TL";
                            generalobjectLoai.Name = "Loại";
                            generalobjectLoai.Required = true;

                            generalobjectSTT.Code = "STT";
                            // Any other last segment is stored as the STT unchanged, with no check
                            // that it is numeric.
                            generalobjectSTT.Value = lastElement;
                            generalobjectSTT.Name = "STT";
                            generalobjectSTT.Required = true;
                        }
                        // Both page fields start at "0" on upload.
                        generalobjectSoTrang.Code = "sotrang";
                        generalobjectSoTrang.Value = "0";
                        generalobjectSoTrang.Name = "Số trang";
                        generalobjectSoTrang.Required = true;

                      
                        generalobjectTrangSo.Code = "trangso";
                        generalobjectTrangSo.Value = "0";
                        generalobjectTrangSo.Name = "Trang số";
                        generalobjectTrangSo.Required = true;

                        // The stored JSON array keeps this order: loai, STT, sotrang, trangso.
                        generaldata.Add(generalobjectLoai);
                        generaldata.Add(generalobjectSTT);
                        generaldata.Add(generalobjectSoTrang);
                        generaldata.Add(generalobjectTrangSo);

                        var generaldataOptions = new System.Text.Json.JsonSerializerOptions
                        {
                            WriteIndented = false,
                            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                        };
                        var JsonGeneraldata = System.Text.Json.JsonSerializer.Serialize(generaldata, generaldataOptions);

                        Document document = new Document
                        {
                            FileName = postedFile.FileName,
                            Path = newPath,
                            FolderId = id,
                            JsonGeneralData = JsonGeneraldata, 
                            Size = postedFile.Length,
                            Type = ApiEnums.TypeDocument.BlockRemoval,
                            OcrStatus = ApiEnums.StatusOcr.Yetstart, 
                            Status = ApiEnums.EntityStatus.Active, 
                            CreatedAt = DateTime.Now,
                            CreatedBy = userClaims.fullName,
                            CreatedById = userClaims.userId,
                            CompanyId = userClaims.companyId,
                            ConfigParamId = userClaims.configParamId,
                        };
                        _documentRepository.Add(document);
                        // Each Document is committed as soon as its file is uploaded, before the
                        // next file starts.
                        await _unitOfWork.CommitChangesAsync();
                        res.Add(document);
                    }
                    i++;
                }
 
                // Holds only the Documents saved in this call; skipped empty files are not
                // included.
                def.data = res;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tải lên tài liệu", ApiEnums.Action.Create, def.meta.error_code);

            return def;
        }

        // Hàm đệ quy lấy đường dẫn đầy đủ từ cha đến con
        private async Task<string> GetPathS3(List<Archive> archives, int parentId)
        {
            // Walks up from the given folder; an id not in the list, including a ParentId of 0,
            // ends the recursion with an empty prefix.
            var archive = archives.FirstOrDefault(x => x.Id == parentId);
            if (archive != null)
            {
                // The prefix is built root-first, so the deepest folder's name ends up last,
                // followed by "/".
                var parentPath = archive.ParentId != null ? await GetPathS3(archives, archive.ParentId.Value) : "";
                return parentPath + archive.Name + "/";
            }
            return "";
        }

        private string GenarateJsonGeneraldata(string docName)
        {
            // Takes the name without its extension: "a.b-001.pdf" becomes "a.b-001", whose last
            // hyphen segment is "001".
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(docName);
            // An empty or null name gives no segments, so lastElement is "" and the STT below is
            // stored as "".
            string[] s = !string.IsNullOrEmpty(fileNameWithoutExt) ? fileNameWithoutExt.Split('-') : new string[0];
            string lastElement = s.Length != 0 ? s.Last() : string.Empty;
            var generaldata = new List<GeneralData>();

            var generalobjectSTT = new GeneralData();
            var generalobjectSoTrang = new GeneralData();
            var generalobjectMaDDTL = new GeneralData();

            // Case-sensitive, exact match on the last segment, as in UploadFile.
            if (lastElement == "Bia" || lastElement == "MLTL")
            {
                // Dong dau
                generalobjectSTT.Code = "STT";
                generalobjectSTT.Value = "000";
                generalobjectSTT.Name = "STT";
                generalobjectSTT.Required = true;
            }
            else
            {
                //Dong Thu vien
                generalobjectSTT.Code = "STT";
                // Example: "HS01-012.pdf" gives STT "012"; "HS01-Bia.pdf" took the branch above
                // and gives "000".
                generalobjectSTT.Value = lastElement;
                generalobjectSTT.Name = "STT";
                generalobjectSTT.Required = true;
            }
            generalobjectSoTrang.Code = "sotrang";
            generalobjectSoTrang.Value = "0";
            generalobjectSoTrang.Name = "Số trang";
            generalobjectSoTrang.Required = true;

            generalobjectMaDDTL.Code = "MaDDTL";
            // MaDDTL holds the whole name without its extension, such as "HS01-Bia".
            generalobjectMaDDTL.Value = Path.GetFileNameWithoutExtension(docName);
            generalobjectMaDDTL.Name = "Mã định danh tài liệu";
            generalobjectMaDDTL.Required = true;

            // The array holds MaDDTL, STT and sotrang in that order, with no "loai" or "trangso"
            // entries, unlike the metadata built in UploadFile.
            generaldata.Add(generalobjectMaDDTL);
            generaldata.Add(generalobjectSTT);
            generaldata.Add(generalobjectSoTrang);

            var generaldataOptions = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            var JsonGeneraldata = System.Text.Json.JsonSerializer.Serialize(generaldata, generaldataOptions);
            return JsonGeneraldata;
        }

        /// <summary>
        /// Matches on the end of the name without its extension, ignoring case; no hyphen is
        /// needed, so "HS01bia.pdf" also counts as a cover page.
        /// </summary>
        public ApiEnums.TypeDocument GetDocumentType(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return ApiEnums.TypeDocument.BlockRemoval;

            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            // Checks run in order Bia, MLTL, CTKT; example: "HS01-ctkt.PDF" gives ConcludeMeeting.
            if (fileNameWithoutExt.EndsWith("Bia", StringComparison.OrdinalIgnoreCase))
                return ApiEnums.TypeDocument.CoverPage;
            else if (fileNameWithoutExt.EndsWith("MLTL", StringComparison.OrdinalIgnoreCase))
                return ApiEnums.TypeDocument.User_Manual;
            else if (fileNameWithoutExt.EndsWith("CTKT", StringComparison.OrdinalIgnoreCase))
                return ApiEnums.TypeDocument.ConcludeMeeting;
            // Names that match none of the suffixes, like empty names, fall back to BlockRemoval.
            return ApiEnums.TypeDocument.BlockRemoval;
        }

        /// <summary>
        /// Tải lên thư mục
        /// </summary>
        public async Task<DefaultResponse> UploadFolder(UserClaims userClaims, IFormFileCollection formFiles, List<string> keys, byte type)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // This early return, like the 409 below, leaves before LogAction, so these cases
                // are not logged.
                if (formFiles == null || formFiles.Count == 0)
                {
                    def.meta = new Meta(400, "Không có file nào để upload");
                    return def;
                }
                var permissionTypeId = new List<long> { userClaims.userId };
                // Only non-deleted archives of the caller's own company are checked; roleLevel
                // does not widen this query.
                var lstArchive = _archivesRepository.All(true)
                                    .Where(x => x.Status != ApiEnums.EntityStatus.Deleted && x.CompanyId == userClaims.companyId)
                                    .ToList();

                // keys must run parallel to formFiles, since keys[i] names file i below; example:
                // "Root/sub/a.pdf" gives the root name "Root".
                var rootKey = keys[0];  // Đặt tên thư mục gốc có trùng hay không(tồn tại)
                var rootFolderName = rootKey.Split('/')[0];

                // A clash needs the same name, a top-level position (ParentId null or 0) and the
                // same type; a same-named folder of another type is allowed.
                var existFolder = lstArchive.FirstOrDefault(x => x.Name == rootFolderName && (x.ParentId == null || x.ParentId == 0) 
                                                                 && x.Type == type);
                if (existFolder != null)
                {
                    def.meta = new Meta(409, $"Folder '{rootFolderName}' đã tồn tại");
                    return def;
                }

                // The new folder is created as top-level with Level 1 and only the uploading user
                // in PermissionUserId.
                Archive newArchive = new Archive
                {
                    Name = rootFolderName, 
                    ParentId = null, 
                    Level = 1,
                    IsChildren = true,
                    IsArc = false,
                    Status = ApiEnums.EntityStatus.Active,
                    CreatedAt = DateTime.Now,
                    CreatedBy = userClaims.fullName,
                    CreatedById = userClaims.userId,
                    UpdatedAt = DateTime.Now,
                    CompanyId = userClaims.companyId,
                    ConfigParamId = userClaims.configParamId,
                    PermissionUserId = permissionTypeId,
                    Type = type
                };
                _archivesRepository.Add(newArchive);
                // Committed right away so newArchive.Id is filled in before the permission record
                // and the Documents refer to it.
                await _unitOfWork.CommitChangesAsync();

                var archivesPermission = new ArchivesPermission
                {
                    Id = Guid.NewGuid(),
                    ArchiveId = newArchive.Id,
                    ArchivePermission = "111110000",                  // phân quyền 9 quyền thư mục
                    DocumentPermissionsInArchive = "111110000",
                    PermissionType = ApiEnums.PermissionType.User,
                    DocumentUserType = ApiEnums.DocumentUserType.Users,
                    PermissionTypeId = permissionTypeId,
                    PermissionUserId = permissionTypeId,
                    CompanyId = userClaims.companyId,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now,
                    CreatedById = userClaims.userId,
                    UpdatedById = userClaims.userId,
                    CreatedBy = userClaims.fullName,
                    UpdatedBy = userClaims.fullName,
                    Status = ApiEnums.EntityStatus.Active,
                };
                await _archivesPermissionRepository.AddAsync(archivesPermission);
                // The folder and its permission are saved on their own, so they stay in place even
                // if a later upload fails.
                await _unitOfWork.CommitChangesAsync();

                var configS3 = GetS3Config(userClaims, type);
                var accessKey = configS3.AccessKey;
                var secretKey = configS3.SecretKey;

                AmazonS3Config config = new AmazonS3Config { ServiceURL = configS3.EndPoint, ForcePathStyle = true };
                var client = new AmazonS3Client(accessKey, secretKey, config);
                var transferUtility = new TransferUtility(client);

                int orderNumber = 1;
                for (int i = 0; i < formFiles.Count; i++)
                {
                    var postedFile = formFiles[i];
                    if (postedFile == null || postedFile.Length == 0)
                        continue;

                    // Only the file name is kept from the key, so subfolder levels are dropped:
                    // "Root/sub/a.pdf" is stored as "Root/a.pdf".
                    var fileName = Path.GetFileName(keys[i]);
                    var keyPath = rootFolderName + '/' + fileName;

                    // The using block disposes each file's stream once its upload and Document
                    // setup are done.
                    using (var stream = postedFile.OpenReadStream())
                    {
                        var uploadRequest = new TransferUtilityUploadRequest
                        {
                            InputStream = stream,
                            Key = keyPath,
                            BucketName = configS3.BucketName,
                            CannedACL = Amazon.S3.S3CannedACL.PublicRead,
                            ContentType = postedFile.ContentType,
                        };
                        await transferUtility.UploadAsync(uploadRequest);

                        Document document = new Document
                        {
                            FolderId = newArchive.Id,
                            FileName = fileName,
                            Path = keyPath,
                            Size = postedFile.Length,
                            Type = GetDocumentType(fileName),
                            JsonGeneralData = GenarateJsonGeneraldata(fileName),
                            OcrStatus = ApiEnums.StatusOcr.Yetstart, 
                            Status = ApiEnums.EntityStatus.Active, 
                            CreatedAt = DateTime.Now,
                            CreatedBy = userClaims.fullName,
                            CreatedById = userClaims.userId,
                            CompanyId = userClaims.companyId,
                            ConfigParamId = userClaims.configParamId,
                            OrderNumber = orderNumber++
                        };
                        // Documents are only staged here and saved together by the single commit
                        // after the loop.
                        _documentRepository.Add(document);
                    }
                }
                // If an upload throws, the catch skips this commit, so the objects already
                // uploaded get no saved Document rows from this call.
                await _unitOfWork.CommitChangesAsync();

                // Success is set only after the final commit has completed.
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tải lên thư mục", ApiEnums.Action.Create, def.meta.error_code);

            return def;
        }

        /// <summary>
        /// Đặt mật khẩu thư mục
        /// </summary>
        public async Task<DefaultResponse> SetFolderPassword(UserClaims userClaims, FolderPasswordDto data)
        {
            try
            {
                DefaultResponse def = new DefaultResponse();

                def.meta = new Meta(200, "Thành công!");

                // The first lookup is limited to the caller's company; a roleLevel 1 caller then
                // gets a second lookup without that limit, which replaces the result.
                var folder = await _archivesRepository.All(true)
                    .Where(e => e.Id == data.FolderId && e.CompanyId == userClaims.companyId)
                    .FirstOrDefaultAsync();

                if (userClaims.roleLevel == 1)
                {
                    folder = await _archivesRepository.All(true)
                    .Where(e => e.Id == data.FolderId)
                    .FirstOrDefaultAsync();
                }

                if (folder == null)
                {
                    // CommonExceptions such as this 404 are rethrown unchanged by the first catch,
                    // so the caller gets them directly and not as a Meta.
                    throw new CommonException("Không tìm thấy!", 404);
                }
                if (data.ActivePassword)
                {
                    if (string.IsNullOrEmpty(data.Password))
                    {
                        // A password is required only when it is being switched on; turning it off
                        // needs no password.
                        throw new CommonException("Mật khẩu không được để trống!", 213);
                    }
                }

                // Turning the password off stores an empty string, which clears it;
                // UtilsService.HashPassword is called only when it is being switched on.
                string encryptedPassword = data.ActivePassword ? UtilsService.HashPassword(data.Password ?? "") : "";
                folder.Password = encryptedPassword;
                folder.UpdatedAt = DateTime.Now;
                folder.UpdatedById = userClaims.userId;
                folder.UpdatedBy = userClaims.fullName;

                _archivesRepository.Update(folder);

                if (data.SetPasswordForSub)
                {
                    // Child folders get the same value, empty or from HashPassword, as the parent
                    // folder.
                    await SetPasswordForSubFolders(userClaims, data.FolderId, encryptedPassword);
                }

                // The parent's update and whatever SetPasswordForSubFolders staged are saved by
                // this one commit.
                await _unitOfWork.CommitChangesAsync();

                def.data = folder.Id;

                // Logged only on success; the label and action switch between Update and Remove
                // according to ActivePassword.
                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, data.ActivePassword ? "Cập nhật mật khẩu thư mục" : "Bỏ mật khẩu thư mục", data.ActivePassword ? ApiEnums.Action.Update : ApiEnums.Action.Remove, def.meta.error_code);

                return def;
            }
            catch (CommonException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the folder id and replaced by a generic 500
                // CommonException, so its own message does not reach the caller.
                _logger.LogError(ex, "Error setting password for folder {FolderId}", data.FolderId);
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, 500);
            }
        }
    }
}

/*
 * Uploads a batch of form files into one archive folder and records each as a Document. It refuses
 * the folder if a FileWord document is already in it, then takes bucket and credentials from the
 * archive's Type. For each non-empty file it either inserts a new Document or refreshes the
 * existing one with the same name, then streams the bytes to S3 under the folder's path. Database
 * changes are committed once, after the loop, and any exception becomes a 500 meta with its
 * message; the action is logged either way.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Helpers;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using MassTransit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Minio;
using Minio.DataModel.Args;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// On success, data holds every Document added or updated in this call; failures are
        /// reported through meta, not thrown to the caller.
        /// </summary>
        public async Task<DefaultResponse> UploadArchiveDocument(UserClaims userClaims, IFormFileCollection formFiles, int id)
        {
            var result = new DefaultResponse();
            try
            {
                var bucketName = userClaims.bucketName;
                var accessKey = userClaims.accessKey;
                var secretKey = userClaims.secretKey;
                var endpoint = userClaims.endpoint;

                // ForcePathStyle puts the bucket name in the URL path instead of the host name;
                // ServiceURL is replaced once the archive's settings are known.
                var s3Config = new AmazonS3Config
                {
                    ServiceURL = endpoint,
                    ForcePathStyle = true,
                };

                var index = 0;

                // Each Document this method creates is FileWord, so once a batch is committed, a
                // later call for the same folder fails here.
                var checkId = _entityRepo.All(true).FirstOrDefault(p => p.FolderId == id && p.Type == TypeDocument.FileWord);

                if (checkId != null)
                {
                    throw new CommonException("Đã có file hồ sơ trong thư mục này!", 400);
                }
                var result1 = new List<Document>();
                var formats = new List<String>{ ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".svg", ".pdf" };
                // Loaded once and passed to GetPathS3 for each file, so the archive table is read
                // a single time.
                var arcs = _archivesRepository.All(true).ToList();
                // The id is both the FolderId on documents and the archive's own Id.
                var checkType = _archivesRepository.All(true).FirstOrDefault(e => e.Id == id);
                if (checkType == null)
                {
                    throw new CommonException("Thư mục không tồn tại!", 400);
                }
                // The archive's Type, or 1 when it is null, picks the storage settings; these
                // override the bucket and keys from the claims.
                var s3Config3 = GetS3Config(userClaims, checkType.Type ?? 1);

                bucketName = s3Config3.BucketName;
                accessKey = s3Config3.AccessKey;
                secretKey = s3Config3.SecretKey;
                endpoint = s3Config3.EndPoint;
                s3Config.ServiceURL = endpoint;
                // One client is shared by all uploads in the batch.
                AmazonS3Client tranfer = new AmazonS3Client(accessKey, secretKey, s3Config);

                foreach (var item in formFiles)
                {
                    // Files are read by position; index advances at the end of every pass,
                    // including skipped null or empty files.
                    var postedFile = formFiles[index];

                    if (postedFile != null && postedFile.Length > 0)
                    {
                        var path =await GetPathS3(arcs,id);
                        // No separator is inserted, so a path of "a/b/" and a file "x.pdf" give
                        // the key "a/b/x.pdf".
                        var appending = path +postedFile.FileName;
                        // A file name already in this folder updates that record, and the upload
                        // below writes to the same key.
                        var postedFileTemp = _entityRepo.All(true).FirstOrDefault(x => x.FileName == postedFile.FileName && x.FolderId == id);
                        if (postedFileTemp == null)
                        {
                            var type = Path.GetExtension(postedFile.FileName).ToLower();
                            var typeRunOcr = new List<string> { ".jpg", ".jpeg", ".png",".pdf" };
                            // The extension is lowercased, so ".PDF" queues for OCR; extensions
                            // such as ".gif" or ".svg" get NotSupport.
                            var statusOcr = typeRunOcr.Contains(type) ? StatusOcr.Waiting : StatusOcr.NotSupport;
                            var entity = new Document
                            {
                                FileName = postedFile.FileName,
                                Path = appending,
                                FolderId = id,
                                ConfigParamId = userClaims.configParamId,
                                OcrStatus = statusOcr,
                                CheckStatus = StatusCheck.Pending,
                                Size = postedFile.Length,
                                Type = TypeDocument.FileWord,
                                CreatedAt = DateTime.Now,
                                CreatedBy = userClaims.fullName,
                                CreatedById = userClaims.userId,
                                CompanyId = userClaims.companyId,

                                JsonGeneralData = checkType != null ? GenarateJsonGeneralDataArc(checkType.Name, checkType.NumberPage ?? 0, checkType.NumberFile ?? 0,"") : "",
                            };
                            // Only staged here; nothing is saved until the commit after the loop.
                            await _entityRepo.AddAsync(entity);
                            result1.Add(entity);
                        }
                        else
                        {
                            var type = Path.GetExtension(postedFile.FileName).ToLower();
                            var typeRunOcr = new List<string> { ".jpg", ".jpeg", ".png", ".pdf" };
                            var statusOcr = typeRunOcr.Contains(type) ? StatusOcr.Waiting : StatusOcr.NotSupport;

                            // The existing record keeps its Path, Size and creation fields; only
                            // OCR status and update audit fields change.
                            postedFileTemp.OcrStatus = statusOcr;
                            postedFileTemp.UpdatedAt = DateTime.Now;
                            postedFileTemp.UpdatedBy = userClaims.fullName;
                            postedFileTemp.UpdatedById = userClaims.userId;
                            _entityRepo.Update(postedFileTemp);
                            result1.Add(postedFileTemp);
                        }

                        try
                        {
                            var stream = postedFile.OpenReadStream();
                            // Rewinds to the start so the whole file is sent.
                            stream.Seek(0, SeekOrigin.Begin);
                            var uploadRequest = new TransferUtilityUploadRequest
                            {
                                InputStream = stream,
                                Key = appending,
                                BucketName = bucketName,
                                ContentType = postedFile.ContentType
                            };
                            var transferUtility = new TransferUtility(tranfer);
                            // A failure ends the batch before the commit, while objects already
                            // uploaded for earlier files stay in storage.
                            await transferUtility.UploadAsync(uploadRequest);
                        }
                        catch (AmazonS3Exception ex)
                        {
                            throw new CommonException("Tải dữ liệu không thành công!", 400);
                        }
                        catch (Exception ex)
                        {
                            throw new CommonException("Tải dữ liệu không thành công!", 400);
                        }
                    }

                    index++;
                }

                // All inserts and updates are saved together, only when every file has uploaded.
                await _unitOfWork.CommitChangesAsync();

                result.data = result1;

                result.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                // Status codes carried by CommonException, such as 400, are not kept; meta always
                // reports 500 with the message.
                result.meta = new Meta(500, ex.Message);
            }

            // Runs after both success and failure, logging whichever error_code meta holds.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tải lên tài liệu", ApiEnums.Action.Upload, result.meta.error_code);
            return result;

        }
    }
}

/*
 * Stores uploaded files in an S3-compatible bucket and records each one as a Document row in the
 * folder given by id. The bucket settings come from GetS3Config, and the object key is the path
 * from GetPathS3 followed by the file name. A file whose name already exists in the folder only
 * gets its update fields refreshed, and a new file gets a row with an OCR status and the next
 * order number. All row changes are committed together after every upload has finished, and the
 * outcome is always logged.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;
using ALSAVAN.Shared.Common.Enums;
using Document = ALSAVAN.Ocr.Api.Entities.Document;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    public async Task<DefaultResponse> UploadDocumentSoHoa(Shared.Common.ViewModels.Dto.UserClaims userClaims, IFormFileCollection formFiles, int id)
    {
        var result = new DefaultResponse();
        var s3Config = GetS3Config(userClaims, 1);
        var bucketName = s3Config.BucketName;
        var accessKey = s3Config.AccessKey;
        var secretKey = s3Config.SecretKey;
        var endpoint = s3Config.EndPoint;

        // ForcePathStyle puts the bucket name in the URL path rather than in the host name, so the
        // client can reach the configured endpoint.
        var clientConfig = new AmazonS3Config
        {
            ServiceURL = endpoint,
            ForcePathStyle = true
        };
        var s3Client = new AmazonS3Client(accessKey, secretKey, clientConfig);

        try
        {
            // The company's folders are loaded once and passed to GetPathS3 for every file.
            var folders = _archivesRepository.All(true).Where(e => e.CompanyId == userClaims.companyId).ToList();
            var documents = new List<Document>();
            // Null and zero-length files are skipped without a row or an upload.
            foreach (var postedFile in from IFormFile? postedFile in formFiles where postedFile != null && postedFile.Length > 0 select postedFile)
            {
                var key = await GetPathS3(folders, id);
                var path = key + postedFile.FileName;
                // A match needs both the same file name and the same folder; the existing row
                // keeps its stored Path.
                var document = _entityRepo.All(true).FirstOrDefault(x => x.FileName == postedFile.FileName && x.FolderId == id);
                if (document != null)
                {
                    document.UpdatedAt = DateTime.Now;
                    document.UpdatedBy = userClaims.fullName;
                    document.UpdatedById = userClaims.userId;
                    _entityRepo.Update(document);
                    documents.Add(document);
                }
                else
                {
                    if (GetDocumentType(postedFile.FileName) == ApiEnums.TypeDocument.docx)
                    {
                        // A folder holds at most one docx document, so a second one is dropped
                        // here and `continue` also skips its upload.
                        Document? documentByName = _entityRepo.All(true).FirstOrDefault(x => x.FolderId == id && x.Type == ApiEnums.TypeDocument.docx);
                        if (documentByName is not null)
                            continue;
                    }
                    var extension = Path.GetExtension(postedFile.FileName).ToLower();
                    var imageExtensions = new List<string> { ".jpg", ".jpeg", ".png", ".pdf" };
                    // The extension is lower-cased first, so ".PDF" also gets NOT_DETECTED; any
                    // other extension, or none, gets NOT_SUPPORTED.
                    var status = imageExtensions.Contains(extension) ? ApiEnums.StatusOcr.NOT_DETECTED
                                                                     : ApiEnums.StatusOcr.NOT_SUPPORTED;
                    var entity = new Document
                    {
                        FileName = postedFile.FileName,
                        Path = path,
                        FolderId = id,
                        ConfigParamId = (long)userClaims.configParamId,
                        Status = ApiEnums.EntityStatus.ACTIVE,
                        OcrStatus = status,
                        CheckStatus = ApiEnums.StatusCheck.NOT_YET,
                        Size = postedFile.Length,
                        Type = GetDocumentType(postedFile.FileName),
                        CreatedAt = DateTime.Now,
                        CreatedById = (long)userClaims.userId,
                        CreatedBy = userClaims.fullName,
                        CompanyId = userClaims.companyId,
                        JsonGeneralData = GenarateJsonGeneraldata(postedFile.FileName)
                    };
                    // Rows added earlier in this call are not committed yet, so this query cannot
                    // see them.
                    int? maxOrderNumber = _entityRepo.All(true).Where(x => x.FolderId == id).Max(x => x.OrderNumber);
                    // Taking the larger of the stored and in-batch maxima keeps the numbers
                    // unique: with a stored maximum of 4, the first new file gets 5 and the second
                    // gets 6. Max over a nullable selector gives null on an empty list, which
                    // becomes 0.
                    entity.OrderNumber = Math.Max(maxOrderNumber ?? 0, documents.Max(x => x.OrderNumber) ?? 0) + 1;
                    await _entityRepo.AddAsync(entity);
                    documents.Add(entity);
                }

                try
                {
                    var fileStream = postedFile.OpenReadStream();
                    // Seeking to the start makes the upload send the whole file.
                    fileStream.Seek(0, SeekOrigin.Begin);

                    var fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        InputStream = fileStream,
                        Key = path,
                        BucketName = bucketName,
                        ContentType = postedFile.ContentType
                    };
                    var fileTransferUtility = new TransferUtility(s3Client);

                    await fileTransferUtility.UploadAsync(fileTransferUtilityRequest);
                }
                catch (AmazonS3Exception)
                {
                    // This exception reaches the outer catch, which turns it into a 500 response
                    // and skips the commit.
                    throw new CommonException("Tải dữ liệu không thành công!", 400);
                }
                catch (Exception)
                {
                    throw new CommonException("Tải dữ liệu không thành công!", 400);
                }
            }
            // Row changes are saved only here, after the loop has finished.
            await _unitOfWork.CommitChangesAsync();
            result.data = documents;
            result.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {

            result.meta = new Meta(500, e.Message);
        }
        // The log entry is written on both success and failure and carries the response's error
        // code.
        LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tải lên tài liệu",
                      Shared.Common.Enums.ApiEnums.Action.CREATED, result.meta.error_code);
        return result;
    }
}

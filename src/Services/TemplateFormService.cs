/*
 * Manages Word templates for document forms. It offers CRUD on TemplateForm rows limited by
 * company, uploads templates to S3-compatible storage and produces PDFs by filling {{KEY}}
 * placeholders. Every public method wraps its work in try/catch and returns a DefaultResponse
 * whose meta carries an HTTP-style status; most of them log the exception and report 500 with its
 * message. Reads and writes share one visibility rule: a caller with roleLevel 1 sees all rows,
 * and any other caller sees only rows whose CompanyId equals theirs. Writes stage changes through
 * the repository and then call CommitChangesAsync on the unit of work. Generation loads a template
 * from S3 or from wwwroot/templates, replaces text with Spire.Doc and swaps image placeholders for
 * pictures from wwwroot/uploads/images. It then converts the resulting DOCX to PDF with
 * DevExpress, passing through temp files.
 */
using DevExpress.XtraRichEdit;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Spire.Doc;
using Spire.Doc.Documents;
using Spire.Doc.Fields;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat = DevExpress.XtraRichEdit.DocumentFormat;
using SpireDocument = Spire.Doc.Document;
using System.Drawing;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected dependencies, so each call works only from its
    /// arguments, the database and the file system.
    /// </summary>
    public class TemplateFormService : ITemplateFormService
    {
        private readonly ITemplateFormRepository _repository;
        /// <summary>
        /// CommitChangesAsync persists the adds and updates staged through _repository. The write
        /// methods call it only after all changes for the request are staged, so an early 404
        /// return leaves nothing saved.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILogger<TemplateFormService> _logger;
        /// <summary>
        /// Used to upload template files and download them again. Each call gets an S3Config built
        /// from the caller's claims, so credentials arrive with every request.
        /// </summary>
        private readonly IS3Service _s3Service;

        public TemplateFormService(
            ITemplateFormRepository repository,
            IUnitOfWork unitOfWork,
            ILogger<TemplateFormService> logger,
            IS3Service s3Service)
        {
            _repository = repository;
            _unitOfWork = unitOfWork;
            _logger = logger;
            _s3Service = s3Service;
        }

        #region BASIC CRUD

        /// <summary>
        /// Looks up one template by id under the company rule. A missing or hidden row is not an
        /// error here: data is null and meta still reports 200.
        /// </summary>
        public async Task<DefaultResponse> GetById(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                var data = _repository.All()
                    .Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .FirstOrDefault();

                def.data = data;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetById TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Returns every visible row as a materialized list; for a roleLevel 1 caller this is the
        /// whole table.
        /// </summary>
        public async Task<DefaultResponse> GetAll(UserClaims userClaims)
        {
            var def = new DefaultResponse();
            try
            {
                def.data = _repository.All()
                    .Where(x => userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)
                    .ToList();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetAll TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Upserts a template. The row is fetched by key without a company filter, so the company
        /// check is done by hand here: a non-level-1 caller whose id points at another company's
        /// row gets 404 and nothing changes.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, TemplateForm entity)
        {
            var def = new DefaultResponse();
            try
            {
                var cur = await _repository.GetByKeyAsync(entity.Id);
                if (cur != null && entity.Id != 0 && userClaims.roleLevel != 1 && cur.CompanyId != userClaims.companyId)
                {
                    def.meta = new Meta(404, "Không tìm thấy!");
                    return def;
                }

                // Update path: only the six template fields and the update audit fields are
                // copied, while Status, CompanyId and the Created fields keep their stored values.
                // If entity.Id is nonzero but no row exists, control goes to the insert branch
                // with that Id still set on the entity.
                if (cur != null && entity.Id != 0)
                {
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    cur.DocumentFormId = entity.DocumentFormId;
                    cur.TemplateFileName = entity.TemplateFileName;
                    cur.TemplateFilePath = entity.TemplateFilePath;
                    cur.S3Key = entity.S3Key;
                    cur.S3BucketName = entity.S3BucketName;
                    cur.RichEditTemplateContent = entity.RichEditTemplateContent;
                    cur.UpdatedById = userClaims.userId;
                    cur.UpdatedBy = userClaims.fullName;
                    cur.UpdatedAt = DateTime.Now;

                    _repository.Update(cur);
                    def.data = cur;
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");
                    // The insert path stamps the caller's companyId and ACTIVE status, overriding
                    // whatever the request body carried, so a new row belongs to the creator's
                    // company.
                    entity.Status = EntityStatus.ACTIVE;
                    entity.CreatedById = userClaims.userId;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CreatedAt = DateTime.Now;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CompanyId = userClaims.companyId;

                    await _repository.AddAsync(entity);
                    def.data = entity;
                }
                // One commit serves both branches. If it throws, the catch reports 500, although
                // def.data already holds the entity.
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error SaveData TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Updates an existing template addressed by the route id instead of entity.Id, copying the
        /// same fields as SaveData's update branch. It never inserts, and it answers 404 when the
        /// id is missing or, for a non-level-1 caller, belongs to another company.
        /// </summary>
        public async Task<DefaultResponse> SaveDataById(UserClaims userClaims, int id, TemplateForm entity)
        {
            var def = new DefaultResponse();
            try
            {
                var data = _repository.All()
                    .Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .FirstOrDefault();
                if (data == null) { def.meta = new Meta(404, "Không tìm thấy!"); return def; }

                data.DocumentFormId = entity.DocumentFormId;
                data.TemplateFileName = entity.TemplateFileName;
                data.TemplateFilePath = entity.TemplateFilePath;
                data.S3Key = entity.S3Key;
                data.S3BucketName = entity.S3BucketName;
                data.RichEditTemplateContent = entity.RichEditTemplateContent;
                data.UpdatedBy = userClaims.fullName;
                data.UpdatedById = userClaims.userId;
                data.UpdatedAt = DateTime.Now;

                _repository.Update(data);
                await _unitOfWork.CommitChangesAsync();

                def.data = data;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error SaveDataById TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with Status set to DELETED and the update audit
        /// fields stamped. A hidden or absent id gives 404.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                var data = _repository.All()
                    .Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .FirstOrDefault();
                if (data == null) { def.meta = new Meta(404, "Không tìm thấy!"); return def; }

                data.UpdatedAt = DateTime.Now;
                data.UpdatedById = userClaims.userId;
                data.UpdatedBy = userClaims.fullName;
                data.Status = EntityStatus.DELETED;

                _repository.Update(data);
                await _unitOfWork.CommitChangesAsync();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error DeleteData TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Bulk soft delete. Ids that do not exist or belong to another company are skipped without
        /// error. For ids [3, 7, 9] where only 3 and 9 are visible, those two are marked DELETED
        /// and the result is 200. A repeated id matches its row once, since Contains is only a
        /// membership test.
        /// </summary>
        public async Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<int> ids)
        {
            var def = new DefaultResponse();
            try
            {
                var items = _repository.All()
                    .Where(x => ids.Contains(x.Id) && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .ToList();
                // An empty ids list, or one with no visible matches, ends here with 404.
                if (items == null || !items.Any())
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }

                foreach (var item in items)
                {
                    item.UpdatedAt = DateTime.Now;
                    item.UpdatedById = userClaims.userId;
                    item.UpdatedBy = userClaims.fullName;
                    item.Status = EntityStatus.DELETED;
                }

                // All marked rows are staged together and written by the single commit call below.
                _repository.UpdateRange(items);
                await _unitOfWork.CommitChangesAsync();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error DeleteMultiData TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        #endregion

        #region CUSTOM METHODS

        /// <summary>
        /// Returns the single newest template for a document form, taken as the visible row with
        /// the highest Id. Data is null with 200 when there is none.
        /// </summary>
        public async Task<DefaultResponse> GetByDocumentFormId(UserClaims userClaims, int documentFormId)
        {
            var def = new DefaultResponse();
            try
            {
                def.data = _repository.All()
                    .Where(x => x.DocumentFormId == documentFormId && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetByDocumentFormId TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }
        
         /// <summary>
         /// Uses the same filter as GetByDocumentFormId but returns every visible template for the
         /// form, highest Id first. An empty list still reports 200.
         /// </summary>
         public async Task<DefaultResponse> GetByDocumentFormIdv2(UserClaims userClaims, int documentFormId)
        {
            var def = new DefaultResponse();
            try
            {
                def.data = _repository.All()
                    .Where(x => x.DocumentFormId == documentFormId && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .OrderByDescending(x => x.Id)
                    .ToList();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetByDocumentFormId TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Validates the file, uploads it with the caller's S3 settings, then inserts a
        /// TemplateForm row pointing at the stored object. The upload happens before the insert, so
        /// if the commit fails the object is already in the bucket.
        /// </summary>
        public async Task<DefaultResponse> UploadTemplateFile(UserClaims userClaims, IFormFile file, int documentFormId)
        {
            var def = new DefaultResponse();
            try
            {
                if (file == null || file.Length == 0)
                {
                    def.meta = new Meta(400, "File không hợp lệ");
                    return def;
                }
                // Case is folded before the check, so "Form.DOCX" passes as ".docx". A name with
                // no extension yields an empty string and is rejected.
                var extension = Path.GetExtension(file.FileName).ToLower();
                if (!new[] { ".doc", ".docx" }.Contains(extension))
                {
                    def.meta = new Meta(400, "Chỉ hỗ trợ file .doc và .docx");
                    return def;
                }

                var s3Config = new S3Config
                {
                    BucketName = userClaims.bucketName,
                    AccessKey = userClaims.accessKey,
                    SecretKey = userClaims.secretKey,
                    EndPoint = userClaims.endpoint
                };

                // The S3 service takes a collection, so the single file is wrapped in one; only
                // the first returned entry is used below.
                var formFiles = new FormFileCollection { file };
                var upload = await _s3Service.UploadFileToS3(formFiles, s3Config);

                // Any non-200 code from the upload is reported as 500 with a fixed message instead
                // of the service's own code.
                if (upload.meta.error_code != 200)
                {
                    def.meta = new Meta(500, "Upload MinIO thất bại");
                    return def;
                }

                // If data is not a List<RequestS3>, the cast gives null and First throws; an empty
                // list also throws. Both cases end in the catch as 500.
                var s3List = upload.data as List<RequestS3>;
                var s3Item = s3List.First();

                // The returned Path is stored as both TemplateFilePath and S3Key, and S3BucketName
                // records the bucket from the caller's claims; later downloads read both back.
                // RichEditTemplateContent starts null until UpdateRichEditContent sets it.
                var entity = new TemplateForm
                {
                    DocumentFormId = documentFormId,
                    TemplateFileName = file.FileName,
                    TemplateFilePath = s3Item.Path,
                    S3Key = s3Item.Path,
                    S3BucketName = s3Config.BucketName,
                    RichEditTemplateContent = null,
                    Status = EntityStatus.ACTIVE,
                    CreatedBy = userClaims.fullName,
                    CreatedById = userClaims.userId,
                    CompanyId = userClaims.companyId
                };

                await _repository.AddAsync(entity);
                await _unitOfWork.CommitChangesAsync();

                def.data = entity;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error UploadTemplateFile TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Serves a bundled template from wwwroot/templates, chosen by a fixed id-to-file map that
        /// ignores the caller's claims. Ids outside 1 to 5 throw ArgumentException inside the
        /// switch, and the dedicated catch below turns that into 404 instead of 500.
        /// </summary>
        public async Task<DefaultResponse> DownloadTemplateFile(UserClaims userClaims, int documentFormId)
        {
            var def = new DefaultResponse();
            try
            {
                // Map documentFormId to template filename
                string fileName = documentFormId switch
                {
                    1 => "CTKT_Template.doc",
                    2 => "NH_Template.docx",
                    3 => "Mau_cam_ket.docx",
                    4 => "Mau_hop_dong.docx",
                    5 => "mau_chinh_sach.docx",
                    _ => throw new ArgumentException($"No template found for documentFormId: {documentFormId}")
                };
                // The path is resolved against the process's current directory, so the result
                // depends on where the host was started.
                string filePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "templates", fileName);
                
                if (!File.Exists(filePath))
                {
                    def.meta = new Meta(404, $"Template file not found: {fileName}");
                    return def;
                }

                var fileBytes = await File.ReadAllBytesAsync(filePath);
                // For the map above this gives application/msword for id 1 and the docx type for
                // ids 2 to 5.
                string contentType = GetContentType(fileName);

                var downloadResult = new DownloadFileS3Respone
                {
                    FileName = fileName,
                    ContentType = contentType,
                    Bytes = fileBytes
                };
                def.data = downloadResult;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning(ex, "Template not found for documentFormId: {DocumentFormId}", documentFormId);
                def.meta = new Meta(404, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading template file for documentFormId: {DocumentFormId}", documentFormId);
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Downloads the stored template file for a document form. It returns 404 when the form has
        /// no templates at all, and 403 when templates exist but none is visible to the caller's
        /// company.
        /// </summary>
        public async Task<DefaultResponse> DownloadTemplateFileByDocumentFormId(UserClaims userClaims, int documentFormId)
        {
            var def = new DefaultResponse();
            try
            {
                // Get templates from DB
                var templates = await _repository.GetByDocumentFormIdAsync(documentFormId);
                if (templates == null || !templates.Any())
                {
                    def.meta = new Meta(404, "Không tìm thấy template cho DocumentForm này");
                    return def;
                }
                // When several are visible, the first in the order the repository returned them
                // wins.
                var data = templates.FirstOrDefault(x => userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId);
                if (data == null)
                {
                    def.meta = new Meta(403, "Không có quyền truy cập template này");
                    return def;
                }
                // A row without an object key or bucket cannot be fetched, so it is reported as
                // 404 and logged as a warning, and no download is attempted.
                if (string.IsNullOrEmpty(data.S3Key) || string.IsNullOrEmpty(data.S3BucketName))
                {
                    _logger.LogWarning($"Template {data.Id} missing S3 information");
                    def.meta = new Meta(404, "Template file không tồn tại");
                    return def;
                }
                var s3Config = new S3Config
                {
                    BucketName = string.IsNullOrEmpty(data.S3BucketName) ? userClaims.bucketName : data.S3BucketName,
                    AccessKey = userClaims.accessKey,
                    SecretKey = userClaims.secretKey,
                    EndPoint = userClaims.endpoint
                };
                // The object is addressed by the stored key and bucket; FileName carries the
                // original upload name along with the request.
                var req = new RequestS3
                {
                    FileName = data.TemplateFileName,
                    BucketName = s3Config.BucketName,
                    Path = data.S3Key
                };
                // The service's result is handed back as data unchanged.
                var file = await _s3Service.DownloadFileFromS3(req, s3Config);
                def.data = file;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error DownloadTemplateFileByDocumentFormId TemplateForm for documentFormId: {DocumentFormId}", documentFormId);
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Replaces only the rich-edit content and the update audit fields on a visible template;
        /// the stored S3 object is not touched.
        /// </summary>
        public async Task<DefaultResponse> UpdateRichEditContent(UserClaims userClaims, int id, string richEditContent)
        {
            var def = new DefaultResponse();
            try
            {
                var data = _repository.All()
                    .Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .FirstOrDefault();
                if (data == null) { def.meta = new Meta(404, "Không tìm thấy!"); return def; }

                data.RichEditTemplateContent = richEditContent;
                data.UpdatedBy = userClaims.fullName;
                data.UpdatedById = userClaims.userId;
                data.UpdatedAt = DateTime.Now;

                _repository.Update(data);
                await _unitOfWork.CommitChangesAsync();

                def.data = data;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error UpdateRichEditContent TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Fills a template stored on S3 and returns it as a PDF. Text placeholders are written
        /// {{KEY}} in the document. {{IMAGE_BEFORE}} and {{IMAGE_AFTER}} become pictures only when
        /// a name is given and the file exists; otherwise the placeholder text stays. The edited
        /// document passes through a temp DOCX so DevExpress can load it and export the PDF.
        /// </summary>
        public async Task<DefaultResponse> GenerateDocFromTemplate(UserClaims userClaims, int templateFormId, Dictionary<string, string> placeholders, string beforeImageName = null, string afterImageName = null)
        {
            var def = new DefaultResponse();
            try
            {
                _logger.LogInformation($"GenerateDocFromTemplate called with templateFormId: {templateFormId}");
                var data = _repository.All().Where(x => x.Id == templateFormId && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)).FirstOrDefault();
                if (data == null) { def.meta = new Meta(404, "Không tìm thấy!"); return def; }
                if (string.IsNullOrEmpty(data.S3Key) || string.IsNullOrEmpty(data.S3BucketName))
                {
                    def.meta = new Meta(400, "Template missing S3 information");
                    return def;
                }
                var s3Config = new S3Config
                {
                    BucketName = string.IsNullOrEmpty(data.S3BucketName) ? userClaims.bucketName : data.S3BucketName,
                    AccessKey = userClaims.accessKey,
                    SecretKey = userClaims.secretKey,
                    EndPoint = userClaims.endpoint
                };
                var req = new RequestS3
                {
                    FileName = data.TemplateFileName,
                    BucketName = s3Config.BucketName,
                    Path = data.S3Key
                };
                var file = await _s3Service.DownloadFileFromS3(req, s3Config);
                // A null download result gives 500 here; a download that throws goes to the catch
                // instead.
                if (file == null)
                {
                    def.meta = new Meta(500, "Failed to download file from S3");
                    return def;
                }
                // --- Spire.Doc: replace placeholders and images ---
                var spireDoc = new SpireDocument(new MemoryStream(file.Bytes));
                // Example: key "TOTAL" with value "42" turns every "{{TOTAL}}" into "42", matched
                // case-sensitively and as a whole word. A null value becomes an empty string,
                // erasing the marker. An empty dictionary skips the loop; a null one throws and
                // ends as 500.
                foreach (var kv in placeholders)
                {
                    string placeholder = "{{" + kv.Key + "}}";
                    spireDoc.Replace(placeholder, kv.Value ?? string.Empty, true, true);
                }
                // Image replacement (replace {{IMAGE_BEFORE}} and {{IMAGE_AFTER}} with Spire.Doc)
                if (!string.IsNullOrEmpty(beforeImageName) || !string.IsNullOrEmpty(afterImageName))
                {
                    // The images folder is resolved against the current directory, like the
                    // templates folder.
                    string uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "images");
                    if (!string.IsNullOrEmpty(beforeImageName))
                    {
                        // A name that resolves outside the images folder, such as "../x.png",
                        // yields null, and the picture is skipped without an error.
                        string beforePath = ResolvePathInFolder(uploadsPath, beforeImageName);
                        if (beforePath != null && File.Exists(beforePath))
                        {
                            ReplaceImageWithSpire(spireDoc, "{{IMAGE_BEFORE}}", beforePath);
                        }
                    }
                    if (!string.IsNullOrEmpty(afterImageName))
                    {
                        string afterPath = ResolvePathInFolder(uploadsPath, afterImageName);
                        if (afterPath != null && File.Exists(afterPath))
                        {
                            ReplaceImageWithSpire(spireDoc, "{{IMAGE_AFTER}}", afterPath);
                        }
                    }
                }
                // Save temp docx
                string tempDocx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".docx");
                // A fresh GUID name gives each request its own temp file.
                spireDoc.SaveToFile(tempDocx, FileFormat.Docx);
                // Convert docx to PDF with DevExpress
                byte[] outputBytes;
                using (var server = new DevExpress.XtraRichEdit.RichEditDocumentServer())
                {
                    // The file is loaded as OpenXml to match the Docx format Spire wrote.
                    server.LoadDocument(tempDocx, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                    using (var pdfStream = new MemoryStream())
                    {
                        server.ExportToPdf(pdfStream);
                        // The result is named after the template's base name, so "Form.docx"
                        // becomes "Form.pdf".
                        outputBytes = pdfStream.ToArray();
                    }
                }
                // Prepare result
                def.data = new DownloadFileS3Respone
                {
                    FileName = Path.GetFileNameWithoutExtension(data.TemplateFileName) + ".pdf",
                    Bytes = outputBytes,
                    ContentType = "application/pdf"
                };
                // The temp DOCX is deleted only on this success path, after the result is built.
                def.meta = new Meta(200, "Thành công!");
                // Cleanup temp file
                if (File.Exists(tempDocx)) File.Delete(tempDocx);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GenerateDocFromTemplate TemplateForm");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Builds a PDF from a bundled template, using the same id-to-file map as
        /// DownloadTemplateFile, with no company check or S3 access. The document goes from Spire
        /// (text) to DevExpress, back to Spire (images) and to DevExpress again (PDF), through
        /// three temp DOCX files. Unlike DownloadTemplateFile, an unknown id is caught by the
        /// general handler and reported as 500.
        /// </summary>
        public async Task<DefaultResponse> GenerateDocFromLocalTemplate(Dictionary<string, string> placeholders, int documentFormId, string beforeImageName, string afterImageName)
        {
            var def = new DefaultResponse();
            // Declared outside the try so the catch can delete whichever temp files were created
            // before a failure. A null path means that step was never reached.
            string tempDocx = null, tempDocxWithImages = null, finalDocx = null;
            try
            {
                // Map documentFormId to template filename
                string templateFileName = documentFormId switch
                {
                    1 => "CTKT_Template.doc",
                    2 => "NH_Template.docx",
                    3 => "Mau_cam_ket.docx",
                    4 => "Mau_hop_dong.docx",
                    5 => "mau_chinh_sach.docx",
                    _ => throw new ArgumentException($"No template found for documentFormId: {documentFormId}")
                };
                // The id-to-file map is the same as in DownloadTemplateFile, so an id must be
                // added to both switches to be served by both methods.
                string filePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "templates", templateFileName);
                if (!File.Exists(filePath))
                {
                    def.meta = new Meta(404, "Template file not found");
                    return def;
                }
                // Step 1: Load and replace text placeholders
                var spireDoc = new SpireDocument();
                // Spire loads the .doc template for id 1 as well as the .docx ones; from here on
                // everything is saved and read as DOCX.
                spireDoc.LoadFromFile(filePath);
                foreach (var kv in placeholders)
                {
                    string placeholder = "{{" + kv.Key + "}}";
                    spireDoc.Replace(placeholder, kv.Value ?? string.Empty, true, true);
                }
                // Each temp name is a fresh GUID, so concurrent requests do not share files.
                tempDocx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".docx");
                spireDoc.SaveToFile(tempDocx, FileFormat.Docx);
                
                // Step 2: Load into DevExpress
                using (var server = new DevExpress.XtraRichEdit.RichEditDocumentServer())
                {
                    server.LoadDocument(tempDocx, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                    
                    // Step 3: Save, load into Spire.Doc for image replacement
                    tempDocxWithImages = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".docx");
                    // Spire reopens this DevExpress-saved copy for the image step, so images are
                    // placed into the file as DevExpress wrote it, not into tempDocx.
                    server.SaveDocument(tempDocxWithImages, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                    
                    var spireDocFinal = new SpireDocument();
                    spireDocFinal.LoadFromFile(tempDocxWithImages);
                    
                    string uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "images");
                    // Each image is handled on its own. A missing name, a path outside the folder
                    // or a missing file leaves that placeholder text in the document.
                    if (!string.IsNullOrEmpty(beforeImageName))
                    {
                        string beforePath = ResolvePathInFolder(uploadsPath, beforeImageName);
                        if (beforePath != null && File.Exists(beforePath))
                        {
                            ReplaceImageWithSpire(spireDocFinal, "{{IMAGE_BEFORE}}", beforePath);
                        }
                    }
                    if (!string.IsNullOrEmpty(afterImageName))
                    {
                        string afterPath = ResolvePathInFolder(uploadsPath, afterImageName);
                        if (afterPath != null && File.Exists(afterPath))
                        {
                            ReplaceImageWithSpire(spireDocFinal, "{{IMAGE_AFTER}}", afterPath);
                        }
                    }
                    
                    // Step 4: Save final document with images
                    finalDocx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".docx");
                    // Loading finalDocx into the same server replaces the document loaded from
                    // tempDocx, so the PDF comes from the file carrying both text and image
                    // replacements. After that load, tempDocxWithImages is no longer needed and is
                    // deleted.
                    spireDocFinal.SaveToFile(finalDocx, FileFormat.Docx);
                    
                    // Step 5: Load final document back into DevExpress
                    server.LoadDocument(finalDocx, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                    
                    // Cleanup intermediate files
                    if (File.Exists(tempDocxWithImages)) File.Delete(tempDocxWithImages);
                    
                    // Step 6: Export to PDF
                    using (var pdfStream = new MemoryStream())
                    {
                        // tempDocx and finalDocx are deleted on this path only after the PDF bytes
                        // have been copied out.
                        server.ExportToPdf(pdfStream);
                        byte[] outputBytes = pdfStream.ToArray();
                        
                        // Cleanup temp DOCX
                        if (File.Exists(tempDocx)) File.Delete(tempDocx);
                        
                        // Return result
                        def.data = new DownloadFileS3Respone
                        {
                            FileName = Path.GetFileNameWithoutExtension(templateFileName) + ".pdf",
                            Bytes = outputBytes,
                            ContentType = "application/pdf"
                        };
                        def.meta = new Meta(200, "Thành công!");
                        
                        // Cleanup final file
                        if (File.Exists(finalDocx)) File.Delete(finalDocx);
                    }
                }
            }
            catch (Exception ex)
            {
                // The message goes back in meta, and the checks below remove any temp file a
                // failed step left behind.
                def.meta = new Meta(500, ex.Message);
                // Cleanup temp files
                if (tempDocx != null && File.Exists(tempDocx)) File.Delete(tempDocx);
                // Each delete is guarded by its own null and existence check, so a failure before
                // a path was assigned skips that file.
                if (tempDocxWithImages != null && File.Exists(tempDocxWithImages)) File.Delete(tempDocxWithImages);
                if (finalDocx != null && File.Exists(finalDocx)) File.Delete(finalDocx);
            }
            return def;
        }

        /// <summary>
        /// Swaps each text run containing the placeholder for a picture loaded from imagePath. The
        /// placeholder must lie within a single run's text to be found.
        /// </summary>
        private void ReplaceImageWithSpire(SpireDocument doc, string imagePlaceholder, string imagePath)
        {
            // Both sides are forced to 150, so an image that is not square is stretched instead of
            // keeping its aspect ratio.
            float width = 150f; // Kích thước cố định 150x150
            float height = 150f;

            foreach (Section section in doc.Sections)
            {
                foreach (Paragraph paragraph in section.Paragraphs)
                {
                    for (int i = 0; i < paragraph.ChildObjects.Count; i++)
                    {
                        if (paragraph.ChildObjects[i] is TextRange textRange && textRange.Text.Contains(imagePlaceholder))
                        {
                            // The whole run is removed, including any text it shares with the
                            // placeholder. AppendPicture then adds the picture at the end of the
                            // paragraph, not at the run's old position.
                            paragraph.ChildObjects.RemoveAt(i);
                            DocPicture picture = paragraph.AppendPicture(System.Drawing.Image.FromFile(imagePath));
                            picture.Width = width;
                            picture.Height = height;
                            // Stepping back re-examines the object that moved into slot i after
                            // the removal. The appended picture sits at the end and is not a
                            // TextRange, so it is passed over.
                            i--; // Adjust index after removal and insertion
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the full path of fileName inside basePath, or null when it would land outside.
        /// With base /app/wwwroot/uploads/images, "a.png" gives /app/wwwroot/uploads/images/a.png,
        /// while "../x.png" normalizes to /app/wwwroot/uploads/x.png and fails the prefix test. A
        /// rooted fileName replaces the base in Path.Combine and is accepted only if it still lies
        /// under the folder.
        /// </summary>
        private static string ResolvePathInFolder(string basePath, string fileName)
        {
            var fullBase = Path.GetFullPath(basePath);
            var fullPath = Path.GetFullPath(Path.Combine(fullBase, fileName));
            // The trailing separator makes a sibling folder fail the test:
            // "/app/wwwroot/uploads/images2/b.png" does not start with
            // "/app/wwwroot/uploads/images/".
            var prefix = fullBase.EndsWith(Path.DirectorySeparatorChar) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            // The comparison is ordinal, so a path that differs from the base only in letter case
            // is rejected even where the file system ignores case.
            return fullPath.StartsWith(prefix, StringComparison.Ordinal) ? fullPath : null;
        }

        /// <summary>
        /// Maps a file name's extension to a MIME type, ignoring case. "A.DOC" gives
        /// application/msword, and anything other than .doc or .docx falls back to
        /// application/octet-stream.
        /// </summary>
        private string GetContentType(string fileName)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch
            {
                ".doc" => "application/msword",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                _ => "application/octet-stream"
            };
        }

        #endregion
    }
}

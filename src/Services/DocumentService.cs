/*
 * Serves per-folder document operations for a multi-company archive: paged listing, upload, soft
 * delete, move between folders, and a folder-tree lookup. Document rows live in the database
 * through repositories and a unit of work, and their file contents live in an S3-compatible bucket
 * whose credentials come from helper methods per archive type or folder. Database and bucket
 * changes are made in separate steps, with the commit placed before, between or after the bucket
 * calls depending on the operation. Every public operation catches its own errors into a
 * DefaultResponse and then calls LogAction with the resulting error code, so callers always get a
 * response object rather than an exception.
 */
using AutoMapper;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using Newtonsoft.Json;
using ALSAVAN.Shared.Common.Enums;
using System.Linq.Dynamic.Core;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.Interfaces.Helpers;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Document = ALSAVAN.Ocr.Api.Entities.Document;
using Action = ALSAVAN.Shared.Common.Enums.ApiEnums.Action;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using System.Text.RegularExpressions;
using ALSAVAN.Ocr.Api.Models;
using System.Web;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using ALSAVAN.Ocr.Api.Models.Data;
using System.Collections.Concurrent;
using ALSAVAN.Ocr.Api.Persistence;
using Npgsql;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Injected dependencies are stored once by the constructor and shared by every method. The
        /// repositories work through _unitOfWork, which commits their pending changes.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDocumentRepository _entityRepo;
        private readonly IDocumentHistoryRepository _documentHistoryRepo;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly IArchiveRepository _archivesRepository;
        private readonly ILevelNameArchiveRepository _levelNamesRepository;
        private readonly ISampleConfigDocumentRepository _sampleConfigDocumentRepository;
        private readonly ISampleConfigItemDocumentRepository _sampleConfigItemDocumentRepository;
        private readonly IArchivePermissionRepository _archivePermissionRepository;
        private readonly IArchivalFondRepository _archivalFondRepository;
        private readonly IStorageUnitRepository _storageUnitRepository;
        private readonly IDocumentBoxRepository _documentBoxRepository;
        private readonly IEndDocumentRepository _endDocumentRepository;
        private readonly ILogger<DocumentService> _logger;
        private IWebHostEnvironment _hostingEnvironment;
        private readonly IApiClientService _apiClientService;
        private readonly IArchiveService _archiveService;
        private readonly IOcrProducer _producer;
        private readonly ALSAVANDbContext _context;

        /// <summary>
        /// Only assigns each injected dependency to its field; no I/O or validation happens here.
        /// </summary>
        public DocumentService(IMapper mapper, IUnitOfWork unitOfWork, IDocumentRepository entityRepo,
            IDocumentHistoryRepository documentHistoryRepo, IHttpContextAccessor contextAccessor, IConfiguration configuration,
            IArchiveRepository archivesRepository,
            ILevelNameArchiveRepository levelNameArchiveRepository,
            ISampleConfigDocumentRepository sampleConfigDocumentRepository,
            ISampleConfigItemDocumentRepository sampleConfigItemDocumentRepository,
            IArchivePermissionRepository archivePermissionRepository,
            IArchivalFondRepository archivalFondRepository,
            IDocumentBoxRepository documentBoxRepository,
            IStorageUnitRepository storageUnitRepository,
            IEndDocumentRepository endDocumentRepository,
            ILogger<DocumentService> logger,
            IApiClientService apiClientService,
            IArchiveService archiveService,
            IWebHostEnvironment hostingEnvironment,
            IOcrProducer producer, ALSAVANDbContext context)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _entityRepo = entityRepo;
            _documentHistoryRepo = documentHistoryRepo;
            _contextAccessor = contextAccessor;
            _configuration = configuration;
            _archivesRepository = archivesRepository;
            _levelNamesRepository = levelNameArchiveRepository;
            _sampleConfigDocumentRepository = sampleConfigDocumentRepository;
            _sampleConfigItemDocumentRepository = sampleConfigItemDocumentRepository;
            _archivePermissionRepository = archivePermissionRepository;
            _archivalFondRepository = archivalFondRepository;
            _documentBoxRepository = documentBoxRepository;
            _storageUnitRepository = storageUnitRepository;
            _endDocumentRepository = endDocumentRepository;
            _logger = logger;
            _apiClientService = apiClientService;
            _archiveService = archiveService;
            _hostingEnvironment = hostingEnvironment;
            _producer = producer;
            _context = context;
        }

        public async Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPaginationWithDate paging, int id)
        {
            var def = new DefaultResponse();
            // The folder lookup runs before the try block and has no company filter; the company
            // restriction is applied to the documents below.
            var archives = _archivesRepository.All(true).FirstOrDefault(x => x.Id == id);
            try
            {
                if (paging == null)
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE,
                        StatusCodes.Status400BadRequest);

                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // The list holds only documents in the requested folder that belong to the
                // caller's company.
                var data = _entityRepo.All(true).Where(x => x.FolderId == archives.Id && x.CompanyId == userClaims.companyId);

                if (!string.IsNullOrEmpty(paging.query))
                {
                    // The query string arrives URL-encoded and is passed to
                    // System.Linq.Dynamic.Core as a predicate expression, so it must be valid
                    // Dynamic LINQ over Document properties.
                    paging.query = HttpUtility.UrlDecode(paging.query);
                    data = data.Where(paging.query);
                }

                if (paging.dateStart != null)
                    data = data.Where(x => x.CreatedAt >= paging.dateStart);

                if (paging.dateEnd != null)
                    data = data.Where(x => x.CreatedAt <= paging.dateEnd);

                // The count is taken after all filters but before paging, so metadata holds the
                // total matching rows, not the size of the returned page.
                def.metadata = data.Count();
     
                // The rows are materialized before ordering because the natural-order comparer
                // below runs in memory and cannot be sent to the database.
                var dataList = await data.ToListAsync();

                if (archives.Type == 1)
                {
                    // Kiểm tra nếu là dạng file
                    var comparer = new ArchiveServices.NaturalStringComparer();
                    // Natural ordering compares digit runs as numbers, so "file2" sorts before
                    // "file10", unlike plain string order. Archive types other than 1 and 2 keep
                    // the order the query returned.
                    dataList = dataList.OrderBy(x => x.FileName, comparer).ToList();
                }
                else if (archives.Type == 2)
                {
                    // Kiểm tra nếu là dạng lưu trữ
                    dataList = dataList.OrderBy(x => x.OrderNumber).ToList();
                }

                if (paging.page_size > 0)
                {
                    // Pages are 1-based: page 3 with page_size 10 skips 20 rows and takes the next
                    // 10. A page_size of 0 or less returns every matching row.
                    dataList = dataList.Skip((paging.page - 1) * paging.page_size).Take(paging.page_size).ToList();
                }

                if (!string.IsNullOrEmpty(paging.select))
                {
                    paging.select = HttpUtility.UrlDecode(paging.select);
                    // Wrapping the decoded field list in "new(...)" makes Dynamic LINQ project
                    // each row into an anonymous object holding only those fields, e.g.
                    // "Id,FileName" becomes "new(Id,FileName)".
                    paging.select = "new(" + paging.select + ")";
                    def.data = dataList.AsQueryable().Select(paging.select);
                }
                else
                {
                    def.data = dataList;
                }                    
            }
            catch (Exception e)
            {
                // Every failure, including a bad query string or a 400 thrown above, ends up as a
                // generic 500 here, and no data is returned.
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            // Runs on success and failure alike, recording the final error code for the view
            // action.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, 
                "Xem danh sách tài liệu", Action.Get, def.meta.error_code);

            return def;
        }

        /// <summary>
        /// Takes the first run of digits anywhere in the name: "scan_12_3.pdf" gives 12, and a name
        /// with no digits, or null or empty, gives 0. A digit run too large for int makes int.Parse
        /// throw OverflowException.
        /// </summary>
        private int ExtractNumber(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return 0;
            var match = Regex.Match(fileName, @"(\d+)");
            return match.Success ? int.Parse(match.Value) : 0;
        }

        /// <summary>
        /// Inserts newFiles before the existing file whose OrderNumber equals insertBeforeOrder and
        /// renumbers the whole list 1..n. Example: existing orders 1,2,3, insertBeforeOrder 2 and
        /// two new files give [e1,n1,n2,e2,e3] with orders 1..5. The renumbering writes to the same
        /// Document instances the caller passed in, so tracked entities pick up the new orders even
        /// if the returned list is ignored.
        /// </summary>
        public List<Document> PrepareFileInsert(List<Document> existingFiles, List<Document> newFiles, int insertBeforeOrder)
        {
            // Sắp xếp danh sách file cũ theo OrderNumber
            existingFiles = existingFiles.OrderBy(f => f.OrderNumber ?? 0).ToList();

            // Tìm vị trí cần chèn file mới
            int insertIndex = existingFiles.FindIndex(f => f.OrderNumber == insertBeforeOrder);

            // Nếu không tìm thấy vị trí hợp lệ, chèn vào cuối danh sách
            if (insertIndex == -1)
            {
                // An unmatched order, e.g. 0 or a value past the last file, appends the new files
                // at the end.
                insertIndex = existingFiles.Count;
            }

            // Chèn file mới vào vị trí tìm thấy
            List<Document> updatedFiles = new List<Document>(existingFiles);
            updatedFiles.InsertRange(insertIndex, newFiles);

            // Cập nhật lại OrderNumber cho tất cả các file sau khi chèn
            for (int i = 0; i < updatedFiles.Count; i++)
            {
                // Files whose OrderNumber was null were sorted as 0, so they end up first and get
                // the lowest numbers.
                updatedFiles[i].OrderNumber = i + 1;
            }

            return updatedFiles;
        }

        public async Task<DefaultResponse> UploadDocument(UserClaims userClaims, IFormFileCollection formFiles, UploadDocumentRequest request)
        {
            var result = new DefaultResponse();
            try
            {
                var archives = _archivesRepository.All(true).ToList();
                // Users with roleLevel 1 may upload into any company's folder; everyone else must
                // own the folder through their company.
                var archive = archives.FirstOrDefault(e => e.Id == request.Id && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId));
                if (archive == null)
                {
                    throw new CommonException("Thư mục không tồn tại!", StatusCodes.Status404NotFound);
                }

                // A folder with no Type is treated as type 1 when choosing the storage
                // configuration.
                var s3Config = GetS3Config(userClaims, archive.Type ?? 1);
                // ForcePathStyle puts the bucket name in the URL path instead of the host name,
                // which custom S3-compatible endpoints set through ServiceURL usually need.
                var client = new AmazonS3Client(s3Config.AccessKey, s3Config.SecretKey,
                    new AmazonS3Config { ServiceURL = s3Config.EndPoint, ForcePathStyle = true });
                // The object key is the folder's storage path followed by the uploaded file name,
                // so uploading a name that already exists in the folder writes to the same key.
                var path = await GetPathS3(archives, archive.Id);
                var typeRunOcr = new List<string> { ".jpg", ".jpeg", ".png", ".pdf" };

                // Loaded with tracking so that the OrderNumber changes made later by
                // PrepareFileInsert are saved by the commit.
                var existingFiles = await _entityRepo.All().Where(x => x.FolderId == archive.Id).ToListAsync();
                var newFiles = new List<Document>();
                var uploaded = new List<Document>();
                // Null and zero-length files are skipped silently and do not appear in the
                // response.
                foreach (var postedFile in formFiles.Where(f => f != null && f.Length > 0))
                {
                    var key = path + postedFile.FileName;
                    try
                    {
                        using var stream = postedFile.OpenReadStream();
                        await new TransferUtility(client).UploadAsync(new TransferUtilityUploadRequest
                        {
                            InputStream = stream,
                            Key = key,
                            BucketName = s3Config.BucketName,
                            ContentType = postedFile.ContentType
                        });
                    }
                    catch (Exception)
                    {
                        // Any upload failure stops the whole request with a 400, including files
                        // not yet processed. Database changes are only committed after the loop,
                        // so this call commits none of them.
                        throw new CommonException("Tải dữ liệu không thành công!", 400);
                    }

                    // The extension check is case-insensitive: "SCAN.PDF" is queued for OCR as
                    // Waiting, while ".docx" or a name with no extension is marked NotSupport.
                    var statusOcr = typeRunOcr.Contains(Path.GetExtension(postedFile.FileName).ToLower()) ? StatusOcr.Waiting : StatusOcr.NotSupport;
                    var document = existingFiles.FirstOrDefault(x => x.FileName == postedFile.FileName);
                    // A re-upload of a file name already in the folder updates that record in
                    // place and keeps its position; only genuinely new names get a new row.
                    if (document != null)
                    {
                        document.Path = key;
                        document.Size = postedFile.Length;
                        document.OcrStatus = statusOcr;
                        document.UpdatedAt = DateTime.Now;
                        document.UpdatedBy = userClaims.fullName;
                        document.UpdatedById = userClaims.userId;
                    }
                    else
                    {
                        document = new Document
                        {
                            FileName = postedFile.FileName,
                            Path = key,
                            FolderId = archive.Id,
                            ConfigParamId = userClaims.configParamId,
                            Status = EntityStatus.ACTIVE,
                            OcrStatus = statusOcr,
                            CheckStatus = StatusCheck.NOTCHECK,
                            Size = postedFile.Length,
                            Type = TypeDocument.OCR,
                            CreatedAt = DateTime.Now,
                            CreatedBy = userClaims.fullName,
                            CreatedById = userClaims.userId,
                            CompanyId = userClaims.companyId
                        };
                        await _entityRepo.AddAsync(document);
                        // Only new records go into newFiles, so only they are placed at the
                        // requested order position.
                        newFiles.Add(document);
                    }
                    uploaded.Add(document);
                }

                // The returned list is not used; the call matters only because it renumbers the
                // tracked Document objects before the commit below.
                PrepareFileInsert(existingFiles, newFiles, request.Order);
                // One commit saves all new rows, the updated replacements and the renumbered
                // orders together.
                await _unitOfWork.CommitChangesAsync();

                result.data = uploaded;
                result.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
            }
            catch (CommonException ex)
            {
                // Known errors keep their own status code and message, e.g. 404 for a folder the
                // caller cannot see.
                result.meta = new Meta(ex.StatusCode, ex.Message);
            }
            catch (Exception ex)
            {
                result.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
            }

            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tải lên tài liệu", Action.Upload, result.meta.error_code);
            return result;
        }

        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();

            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");

                // The record is loaded tracked so the status change below can be saved through the
                // unit of work.
                var entity = await _entityRepo.GetByKeyAsync(id, true);
                if (entity == null)
                {
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, StatusCodes.Status404NotFound);
                }

                // The bucket configuration is chosen from the document's folder, matching the one
                // used when the file was uploaded.
                var s3Config = GetS3ConfigOfFolder(userClaims, entity.FolderId);
                var bucketName = s3Config.BucketName;
                var config = new AmazonS3Config
                {
                    ServiceURL = s3Config.EndPoint,
                    ForcePathStyle = true
                };
                var client = new AmazonS3Client(s3Config.AccessKey, s3Config.SecretKey, config);

                entity.UpdatedBy = userClaims.fullName;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedAt = DateTime.Now;
                // Deletion is soft: the row stays with Status set to Delete.
                entity.Status = EntityStatus.Delete;
                _entityRepo.Update(entity);
                // The soft delete is committed before the bucket call, so if removing the object
                // fails, the record stays marked deleted while the response reports 500.
                await _unitOfWork.CommitChangesAsync();

                var deleteObjectRequest = new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = entity.Path,
                };
                // The object is removed by the key stored in Path at upload or move time.
                DeleteObjectResponse response = await client.DeleteObjectAsync(deleteObjectRequest);
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
            }

            await _unitOfWork.CommitChangesAsync();

            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, 
                "Xóa tài liệu", Action.Delete, def.meta.error_code);
            return def;
        }

        public async Task<DefaultResponse> DeleteMultipleData(UserClaims userClaims, List<Document> documents)
        {
            var def = new DefaultResponse();

            List<int> deletedIds = new List<int>();
            try
            {
                var err = 0;
                foreach(var item in documents)
                {
                    // Ids with no record are counted in err and skipped, and the rest are still
                    // deleted.
                    var entity = await _entityRepo.GetByKeyAsync(item.Id, true);

                    if (entity == null)
                    {
                        err++;
                        continue;
                    }

                    deletedIds.Add(entity.Id);

                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedAt = DateTime.Now;
                    entity.Status = EntityStatus.Delete;
                    _entityRepo.Update(entity);
                    // Each record is committed on its own, so records processed before a later
                    // failure stay deleted.
                    await _unitOfWork.CommitChangesAsync();

                    try
                    {
                        var s3Config = GetS3ConfigOfFolder(userClaims, entity.FolderId);
                        var config = new AmazonS3Config
                        {
                            ServiceURL = s3Config.EndPoint,
                            ForcePathStyle = true
                        };
                        var client = new AmazonS3Client(s3Config.AccessKey, s3Config.SecretKey, config);
                        var deleteObjectRequest = new DeleteObjectRequest
                        {
                            BucketName = s3Config.BucketName,
                            Key = entity.Path,
                        };
                        DeleteObjectResponse response = await client.DeleteObjectAsync(deleteObjectRequest);

                    }
                    catch (AmazonS3Exception ex)
                    {
                        _logger.LogError("Có lỗi xảy ra: " + ex.Message);
                    }

                }
                // Renumbers the remaining documents of the first listed document's folder and the
                // caller's company. An empty list makes documents[0] throw, which the outer catch
                // turns into a 500. Null orders sort last through int.MaxValue, so orders 1, 3 and
                // null become 1, 2 and 3.
                var existingFiles = await _entityRepo.All(true)
                .Where(x => x.FolderId == documents[0].FolderId && x.CompanyId == userClaims.companyId && !deletedIds.Contains(x.Id))
                .OrderBy(f => f.OrderNumber ?? int.MaxValue).ToListAsync();
                for (int documentOrderNumber = 0; documentOrderNumber < existingFiles.Count; documentOrderNumber++)
                {
                    existingFiles[documentOrderNumber].OrderNumber = documentOrderNumber + 1;
                }
                _entityRepo.UpdateRange(existingFiles);
                await _unitOfWork.CommitChangesAsync();

                // A 400 here does not undo anything: found documents were already deleted and the
                // folder renumbered.
                if (err > 0)
                {
                    def.meta = new Meta(StatusCodes.Status400BadRequest, $"Có {err} tài liệu không thỏa mãn điều kiện xóa!");
                }
                else
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                }
                
            }
            catch (Exception e)
            {
                // The detailed exception message is replaced by the generic 500 text.
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }

            await _unitOfWork.CommitChangesAsync();

            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, 
                "Xóa nhiều tài liệu", Action.Delete, def.meta.error_code);
            return def;
        }
        /// <summary>
        /// Moves documents into folder id, changing both the record and the storage object.
        /// </summary>
        public async Task<DefaultResponse> MoveData(UserClaims user, List<Document> documents, int id)
        {
            var def = new DefaultResponse();
            try
            {
                var lstArchive = _archivesRepository.All(true).ToList();
                var entities = new List<Document>();
                // Every document is checked before anything changes, so one missing id or one from
                // another company aborts the whole move. The outer catch reports it as 500 with
                // the message appended.
                foreach (var doc in documents)
                {
                    var entity = await _entityRepo.GetByKeyAsync(doc.Id, true);
                    if (entity == null || entity.CompanyId != user.companyId)
                        throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE,
                            StatusCodes.Status400BadRequest);
                    entities.Add(entity);
                }
                foreach (var item in entities)
                {
                    var oldPath = item.Path;

                    // Recomputed for each item from the same archive list, so every moved file
                    // gets the target folder's path plus its own file name. OrderNumber is left
                    // unchanged.
                    var newPath = await GetPathS3(lstArchive, id) + item.FileName;
                    item.Path = newPath;
                    item.FolderId = id;
                    item.UpdatedById = user.userId;
                    item.UpdatedAt = DateTime.Now;
                    item.UpdatedBy = user.fullName;
                    _entityRepo.Update(item);
                    // The storage move happens per item before the single commit, so a failure
                    // partway leaves earlier objects moved in storage while no record changes are
                    // committed.
                    await MoveFileInS3Async(user, oldPath, newPath, id);
                }

                await _unitOfWork.CommitChangesAsync();

                def.data = entities;
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, "Có lỗi xảy ra: " + ex.Message);
            }

            LogAction(user.userId, user.fullName, user.companyId, 
                "Di chuyển tài liệu", Action.Update, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// Opens its own Npgsql connection from the DefaultConnection setting instead of using the
        /// injected DbContext, so it is not part of the unit-of-work transaction. Open and
        /// ExecuteReader are synchronous even though the method is async.
        /// </summary>
        private async Task<List<int>> GetAllSubFolderIds(int parentFolderId, int companyId)
        {
            List<int> subFolderIds = new List<int>();

            string connectionString = _configuration["ConnectionStrings:DefaultConnection"];
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();

                // The ids come from the database function get_list_id; its parent and company
                // arguments are bound as parameters, not concatenated into the SQL.
                using (var cmd = new NpgsqlCommand("select * from get_list_id(@p1, @p2)", conn))
                {
                    cmd.Parameters.AddWithValue("p1", parentFolderId);
                    cmd.Parameters.AddWithValue("p2", companyId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only the first column of each row is read, as an int; a parent with
                            // no rows yields an empty list.
                            subFolderIds.Add(reader.GetInt32(0));
                        }
                    }
                }
            }

            return subFolderIds;
        }
    }
}

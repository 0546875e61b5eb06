/*
 * Builds a user's folder tree from archive records and mirrors the folder and file layout of an
 * S3-compatible bucket into archive and document records. GetData reads the root archives the user
 * may see and fills each level through GetSubFoldersAsync. SynchronizeData opens an S3 client from
 * the user's claims, loads the visible archives and documents once, and turns the chosen folder
 * into a key prefix with GetPathS3. SyncS3Recursive then walks the bucket one "/" level at a time.
 * It creates an archive per common prefix and a document per object, committing after each change.
 * The archive list is shared and extended through the whole walk.
 */
using Amazon.S3;
using Amazon.S3.Model;
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using MassTransit;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public class SynchronizeDataService : ISynchronizeDataService
    {
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDocumentRepository _entityRepo;
        private readonly IConfiguration _configuration;
        private readonly IArchiveRepository _archivesRepo;
        private readonly ILogger<SynchronizeDataService> _logger;
        public SynchronizeDataService(
            IMapper mapper,
            IUnitOfWork unitOfWork,
            IDocumentRepository entityRepo,
            IConfiguration configuration,
            IArchiveRepository archivesRepo,
            ILogger<SynchronizeDataService> logger)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _entityRepo = entityRepo;
            _configuration = configuration;
            _archivesRepo = archivesRepo;
            _logger = logger;
        }

        // Lấy data lần đầu tiên 
        public async Task<DefaultResponse> GetData(UserClaims userClaims)
        {
            // Only meta is set on failure, so data stays unset when an exception is caught.
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Visibility rule used throughout the file: roleLevel 1 sees every company's
                // archives, and anyone else sees only rows whose CompanyId matches their claim.
                var lstArchive = _archivesRepo.All(true);
                // Only root folders (ParentId null or 0) are read here, and their subtrees are filled
                // recursively with the same company filter.
                var lstData = lstArchive.Where(x => (x.ParentId == null || x.ParentId == 0) && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)).ToList();
                var lstTree = _mapper.Map<List<ArchiveRespone>>(lstData);

                // Hàm đệ quy lấy cây thư mục
                foreach (var item in lstTree)
                {
                    // Each root gets its whole subtree before the next root is handled, so the
                    // response nests SubFolder lists to the full depth of the archive table.
                    item.SubFolder = await GetSubFoldersAsync(item.Id, userClaims);
                }
                def.data = lstTree;
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Có lỗi xảy ra: {ex.Message}");
                // Errors are reported in the response as status 500 with the exception message
                // rather than rethrown.
                def.meta = new Meta(StatusCodes.Status500InternalServerError, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Re-reads All(true) and filters by ParentId on every call, so building the tree costs one
        /// query per folder node; leaves come back as empty lists, never null.
        /// </summary>
        private async Task<List<ArchiveRespone>> GetSubFoldersAsync(int parentId, UserClaims userClaims)
        {
            var folders = new List<ArchiveRespone>();

            // Lấy danh sách các thư mục con từ cơ sở dữ liệu
            var subFolders = _archivesRepo.All(true).Where(a => a.ParentId == parentId && (userClaims.roleLevel == 1 || a.CompanyId == userClaims.companyId)).ToList();
            folders = _mapper.Map<List<ArchiveRespone>>(subFolders);
            foreach (var subFolder in folders)
            {
                subFolder.SubFolder = await GetSubFoldersAsync(subFolder.Id, userClaims);
            }
            return folders;
        }

        #region Đồng bộ dữ liệu từ S3

        public async Task<DefaultResponse> SynchronizeData(UserClaims userClaims, int FolderId)
        {
            DefaultResponse def = new();
            try
            {
                // Tạo client
                string bucketName = userClaims.bucketName;
                string accessKey = userClaims.accessKey;
                string secretKey = userClaims.secretKey;
                string endpoint = userClaims.endpoint;

                // ForcePathStyle puts the bucket name in the URL path instead of the host name,
                // the addressing S3-compatible endpoints given by a custom ServiceURL commonly
                // need.
                var config = new AmazonS3Config
                {
                    ServiceURL = endpoint,
                    ForcePathStyle = true
                };

                var client = new AmazonS3Client(accessKey, secretKey, config);

                // Both lists are loaded once and passed down the recursion, so the existence
                // checks during the walk run in memory rather than against the database.
                var lstArchive = _archivesRepo.All(true).Where(p => userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId).ToList();
                var lstDocument = _entityRepo.All(true).Where(p => userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId).ToList();
                // Worked example: FolderId 7 named "B" whose parent 3 is root "A" gives "A/B/"; an
                // unknown FolderId gives "" and the sync starts at the bucket root.
                var pathS3 = await GetPathS3(lstArchive, FolderId);

                // Đồng bộ dữ liệu
                if (pathS3 != null)
                {
                    // Parent id 0 marks top-level entries; under a known folder the entries go
                    // into that folder.
                    await SyncS3Recursive(client, bucketName, pathS3, pathS3 == "" ? 0 : FolderId, userClaims, lstArchive, lstDocument);
                    // Success is reported only after the whole recursive walk returned without
                    // throwing.
                    def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                }
                else
                {
                    // GetPathS3 returns null only when it caught an exception, so this branch
                    // means the path lookup itself failed.
                    def.meta = new Meta(StatusCodes.Status500InternalServerError, "Không tìm thấy đường dẫn trên S3!");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Có lỗi xảy ra: {ex.Message}");
                def.meta = new Meta(StatusCodes.Status500InternalServerError, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Lists keys under prefix and matches them against the shared lists by name and parentId;
        /// the CompanyId filter was already applied when the lists were loaded.
        /// </summary>
        private async Task SyncS3Recursive(AmazonS3Client client, string bucketName, string prefix, int parentId, UserClaims userClaims, List<Archive> archives, List<Document> documents)
        {
            try
            {
                // With Delimiter "/" S3 groups deeper keys into CommonPrefixes (subfolders) and
                // returns only the direct objects in S3Objects, which is what makes one call per
                // folder level possible.
                var request = new ListObjectsV2Request
                {
                    BucketName = bucketName,
                    Prefix = prefix,
                    Delimiter = "/"
                };

                ListObjectsV2Response response;

                do
                {
                    // Each recursive call builds its own request, so descending into a subfolder
                    // does not disturb this level's ContinuationToken.
                    response = await client.ListObjectsV2Async(request);

                    // Xử lý các thư mục con (CommonPrefixes)
                    foreach (var commonPrefix in response.CommonPrefixes)
                    {
                        // Example: prefix "A/B/" is trimmed to "A/B", split on "/", and the last
                        // part "B" becomes the archive name.
                        string folderName = commonPrefix.TrimEnd('/').Split('/').Last();

                        //Kiểm tra folderName và parentId đã tồn tại hay chưa
                        Archive? archiveExist = archives.Where(x => x.Name == folderName && x.ParentId == parentId).FirstOrDefault();
                        //Nếu chưa, thêm folderName vào archives với CreatedAt là thời gian tạo
                        if (archiveExist == null)
                        {
                            // Level is the number of "/" in the prefix, so "A/B/" gives Level 2
                            // and a top-level "A/" gives Level 1.
                            var newArchive = new Archive
                            {
                                Name = folderName,
                                ParentId = parentId,
                                Level = commonPrefix.Count(c => c == '/'),
                                IsArc = false,
                                Status = EntityStatus.ACTIVE,
                                CreatedAt = DateTime.Now,
                                CreatedBy = userClaims.fullName,
                                CreatedById = userClaims.userId,
                                UpdatedAt = DateTime.Now,
                                CompanyId = userClaims.companyId
                            };

                            var archive = newArchive;

                            _archivesRepo.Add(archive);
                            // Added to the shared list as well so later lookups in this walk find
                            // it and do not create a duplicate for the same name and parent.
                            archives.Add(archive);
                            // The commit comes before the recursive call, which passes archive.Id
                            // as the parent id of the folder's children.
                            await _unitOfWork.CommitChangesAsync();

                            // Đồng bộ đệ quy vào thư mục con
                            await SyncS3Recursive(client, bucketName, commonPrefix, archive.Id, userClaims, archives, documents);
                        }
                        else
                        {
                            // Nếu folderName và parentId đã tồn tại, kiểm tra xem Level của archive có bằng 0 hay không
                            // Nếu có, cập nhật lại Level
                            if (archiveExist.Level == 0)
                            {
                                // Only a Level of 0 is overwritten, again with the "/" count of
                                // the prefix; any other stored Level is left alone.
                                archiveExist.Level = commonPrefix.Count(c => c == '/');
                                _archivesRepo.Update(archiveExist);
                                await _unitOfWork.CommitChangesAsync();
                            }
                            // Đồng bộ đệ quy vào thư mục con
                            await SyncS3Recursive(client, bucketName, commonPrefix, archiveExist.Id, userClaims, archives, documents);
                        }
                    }

                    // Xử lý các file (S3Objects)
                    foreach (var s3Object in response.S3Objects)
                    {
                        // Bỏ qua thư mục (thư mục trên S3 có Key kết thúc bằng '/')
                        if (!s3Object.Key.EndsWith("/"))
                        {
                            // Example: key "A/B/scan-001.pdf" gives docName "scan-001.pdf"; the
                            // full key is kept in Path.
                            string docName = Path.GetFileName(s3Object.Key);

                            //Kiểm tra xem docName và parentId đã tồn tại hay chưa
                            Document? documentExist = documents.Where(x => x.FileName == docName && x.FolderId == parentId).FirstOrDefault();
                            //Nếu chưa, thêm docName vào documents với CreatedAt là thời gian tạo
                            if (documentExist == null)
                            {
                                // New documents start with OcrStatus NOTYET and get their
                                // general-data JSON from the file name; an existing document with
                                // the same FileName and FolderId is left unchanged.
                                var newDocument = new Document
                                {
                                    FolderId = parentId,
                                    FileName = docName,
                                    JsonGeneralData = GenarateJsonGeneraldata(docName),
                                    Path = s3Object.Key,
                                    Size = s3Object.Size,
                                    OcrStatus = StatusOcr.NOTYET,
                                    Status = EntityStatus.ACTIVE,
                                    CreatedAt = DateTime.Now,
                                    CreatedBy = userClaims.fullName,
                                    CreatedById = userClaims.userId,
                                    UpdatedAt = DateTime.Now,
                                    CompanyId = userClaims.companyId
                                };

                                var document = newDocument;

                                _entityRepo.Add(document);
                                await _unitOfWork.CommitChangesAsync();
                            }

                            //Kiểm tra nếu parentId tồn tại trong cột Id của archives thì thêm cột IsChildren = true
                            var archive = archives.FirstOrDefault(a => a.Id == parentId);
                            // Kiểm tra nếu tìm thấy và IsChildren = false
                            if (archive != null)
                            {
                                // The parent is marked as holding files the first time a file is
                                // found under it, committing once; with parentId 0 no archive
                                // matches and nothing is marked.
                                if (!archive.IsChildren)
                                {
                                    archive.IsChildren = true;
                                    _archivesRepo.Update(archive);
                                    await _unitOfWork.CommitChangesAsync();
                                }
                            }
                        }
                    }
                    // Pages of up to the server's page size repeat until IsTruncated is false,
                    // each one resuming from NextContinuationToken.
                    request.ContinuationToken = response.IsTruncated ? response.NextContinuationToken : null;
                } while (response.IsTruncated); // Tiếp tục tải nếu còn bản ghi tiếp theo
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with only its message and reaches SynchronizeData's
                // catch, which turns it into a 500 response.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds the key prefix by walking ParentId links upward and prepending each ancestor's
        /// name, every segment ending in "/".
        /// </summary>
        private async Task<string?> GetPathS3(List<Archive> archives, int parentId)
        {
            try
            {
                Archive? archive = archives.FirstOrDefault(x => x.Id == parentId);
                if (archive != null)
                {
                    // A ParentId of 0 or one pointing to a missing archive also ends the climb
                    // with "", the same as null.
                    string parentPath = archive.ParentId.HasValue ? await GetPathS3(archives, archive.ParentId.Value) : "";
                    return $"{parentPath}{archive.Name}/";
                }
                // An id not in the list yields "", which the caller treats as the bucket root with
                // parent id 0.
                return "";
            }
            catch (Exception ex)
            {
                _logger.LogError($"Có lỗi xảy ra: {ex.Message}");
                // Returning null rather than "" is what lets SynchronizeData tell a failed lookup
                // from the root path.
                return null;
            }
        }

        /// <summary>
        /// Derives the initial general-data fields from the last "-" part of the file name before
        /// its first dot and returns them as a compact JSON array.
        /// </summary>
        private string GenarateJsonGeneraldata(string docName)
        {
            // Splitting on "." keeps only the text before the first dot, so "a.b-HS.pdf" yields
            // "a", not "a.b-HS".
            string[] parts = docName.Split(".");

            string[] subparts = parts[0].Split("-");

            // Example: "hoso-12-HS.pdf" gives "HS", while "hoso-12-007.pdf" gives "007"; a name
            // with no "-" uses the whole stem.
            var str = subparts.Last();

            List<GeneralData> jsonGeneralDatas = new();

            GeneralData MaPhamChat = new();
            GeneralData STT = new();
            GeneralData tchs = new();
            GeneralData trangso = new();
            // "HS" and "ML" map to types "1-HS" and "2-ML" with STT fixed at "000"; any other
            // suffix is type "3-TL" with the suffix itself as STT.
            if (str == "HS" || str == "ML")
            {
                MaPhamChat.Code = "loai";
                MaPhamChat.Value = str == "HS" ? "1-HS" : "2-ML";
                MaPhamChat.Name = "Loại";
                MaPhamChat.Required = true;

                STT.Code = "STT";
                STT.Value = "000";
                STT.Name = "STT";
                STT.Required = true;
            }
            else
            {
                MaPhamChat.Code = "loai";
                MaPhamChat.Value = "3-TL";
                MaPhamChat.Name = "Loại";
                MaPhamChat.Required = true;

                STT.Code = "STT";
                STT.Value = str;
                STT.Name = "STT";
                STT.Required = true;
            }

            // Both page fields start at "0" for every file, regardless of the name.
            tchs.Code = "sotrang";
            tchs.Value = "0";
            tchs.Name = "Số trang";
            tchs.Required = true;

            trangso.Code = "trangso";
            trangso.Value = "0";
            trangso.Name = "Trang số";
            trangso.Required = true;

            jsonGeneralDatas.Add(MaPhamChat);
            jsonGeneralDatas.Add(STT);
            jsonGeneralDatas.Add(tchs);
            jsonGeneralDatas.Add(trangso);

            string jsonString = System.Text.Json.JsonSerializer.Serialize(jsonGeneralDatas, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });

            return jsonString;
        }
        #endregion
    }
}

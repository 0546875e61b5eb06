using AutoMapper;
using System;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.Extensions.Configuration;
using ALSAVAN.Shared.Common.Utilities.Extensions;
using System.Text.RegularExpressions;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.Exceptions;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Ocr.Api.Helpers.Enums;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using ALSAVAN.Ocr.Api.Models.Data;
using NPOI.SS.Formula.Functions;
using static ALSAVAN.Ocr.Api.Permissions.Permission;
using NPOI.HSSF.Record;
using Microsoft.Extensions.Logging;
using NPOI.SS.Formula;
using Microsoft.AspNetCore.Hosting;
using NPOI.OpenXmlFormats.Dml.Chart;
using Microsoft.AspNetCore.Authorization;
using ALSAVAN.Shared.Common.Helpers;

namespace ALSAVAN.Ocr.Api.Services
{

    public partial class LaborReportService : ILaborReportService
    {
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDocumentRepository _documentRepo;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly IArchiveRepository _archivesRepo;
        private readonly IAttendanceRepository _attendanceRepo;
        private readonly IAttendanceItemRepository _attendanceItemRepo;
        private readonly IUnitPriceItemRepository _unitPriceItemRepo;
        private readonly ILogger<LaborReportService> _logger;
        private IWebHostEnvironment _hostingEnvironment;

        public LaborReportService(IMapper mapper
            , IUnitOfWork unitOfWork
            , IDocumentRepository documentRepo
            , IHttpContextAccessor contextAccessor
            , IConfiguration configuration
            , IArchiveRepository archivesRepo
            , ILogger<LaborReportService> logger
            , IWebHostEnvironment hostingEnvironment
            , IAttendanceItemRepository attendanceItemRepo
            , IAttendanceRepository attendanceRepo
            , IUnitPriceItemRepository unitPriceItemRepo)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _documentRepo = documentRepo;
            _contextAccessor = contextAccessor;
            _configuration = configuration;
            _archivesRepo = archivesRepo;
            _logger = logger;
            _hostingEnvironment = hostingEnvironment;
            _attendanceItemRepo = attendanceItemRepo;
            _attendanceRepo = attendanceRepo;
            _unitPriceItemRepo = unitPriceItemRepo;
        }


        public async Task<DefaultResponse> GetByPage1(UserClaims? userClaims, FilteredPaginationWithDate paging)
        {
            DefaultResponse result = new DefaultResponse();
            var query = _documentRepo.Entities
                .Where(o => !o.IsDeleted && o.StatusCheck == (int)StatusDocumentChecked.Completed && o.UserId != null);

            // Filter by date range
            if (paging.dateStart != null && paging.dateEnd != null)
            {
                query = query.Where(o => o.CreatedAt >= paging.dateStart && o.CreatedAt <= paging.dateEnd);
            }

            var documents = query.ToList();

            // Group by User and Archive to create LaborReport structure
            var laborReports = documents
                .GroupBy(d => new { d.UserId, d.ArchiveIds })
                .Select(g => new LaborReportItem
                {
                    Path = GetPathS3(new List<Archive>(), g.Key.ArchiveIds ?? 0),
                    QtyFile = g.Count()
                })
                .GroupBy(item => new { item.Path })
                .Select(group => new LaborReport
                {
                    FullName = group.Key.Path,
                    TotalFile = group.Sum(x => x.QtyFile),
                    LaborReportItems = group.ToList()
                })
                .ToList();

            result.data = laborReports;

            result.meta = new Meta()
            {
                error_code = 200,
                error_message = null
            };

            return result;
        }

        public async Task<DefaultResponse> GetByPage(UserClaims? userClaims, FilteredPaginationWithDate paging, int? userId = null, int? archiveType = null)
        {
            try
            {
                DefaultResponse result = new DefaultResponse();
            
            // Get all documents from document table that are completed and have user assigned
            var documentQuery = _documentRepo.Entities
                .Where(o => !o.IsDeleted && o.StatusCheck == (int)StatusDocumentChecked.Completed && o.UserId != null);

            // Filter by date range using document.CreatedAt (start of day and end of day)
            if (paging.dateStart != null && paging.dateEnd != null)
            {
                // Start of day: 00:00:00 (e.g. 2026-02-03 00:00:00), End of day: 23:59:59
                var dateStart = paging.dateStart.Value.Date;
                // Extends the end date to its last tick, so the whole end day counts: a dateEnd of
                // 2026-02-03 becomes 2026-02-03 23:59:59.9999999. Only the time part is dropped,
                // so an input that already carries a time still covers that full day.
                var dateEnd = paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1); // End of the day
                documentQuery = documentQuery.Where(d => d.CreatedAt >= dateStart && d.CreatedAt <= dateEnd);
                _logger.LogInformation($"GetByPage: Filter by CreatedAt - dateStart: {dateStart}, dateEnd: {dateEnd}");
            }
            else if (paging.dateStart != null)
            {
                // When only a start is given, its value is compared as is, with no truncation to
                // midnight, so any time part it carries shortens the first day.
                documentQuery = documentQuery.Where(d => d.CreatedAt >= paging.dateStart);
            }
            else if (paging.dateEnd != null)
            {
                // When only an end is given, it gets the same end-of-day extension as in the
                // two-sided case.
                var dateEnd = paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1);
                documentQuery = documentQuery.Where(d => d.CreatedAt <= dateEnd);
            }

            var documents = documentQuery.ToList();
            _logger.LogInformation($"GetByPage: Tìm thấy {documents.Count} documents sau khi filter ban đầu (dateStart: {paging.dateStart}, dateEnd: {paging.dateEnd})");
            
            // Lọc documents có subject thuộc loại hồ sơ gốc (không lọc theo archive type)
            if (documents.Any())
            {
                var validArchiveTypes = new[] { 1, 2, 5, 7, 10 };
                
                _logger.LogInformation($"GetByPage: Loại hồ sơ gốc đang lọc: 1 - Hồ sơ nhân sự, 2 - Hồ sơ tài chính, 5 - Pháp lý, 7 - Đầu tư, 10 - Dự án");
                
                // Lấy tất cả subject từ documents
                var subjectNames = documents
                    .Where(d => !string.IsNullOrEmpty(d.Subject))
                    .Select(d => d.Subject)
                    .Distinct()
                    .ToList();
                
                _logger.LogInformation($"GetByPage: Tìm thấy {subjectNames.Count} subject(s) unique từ documents");
                
                // Filter documents: chỉ lấy documents có subject thuộc loại hồ sơ gốc
                var validSubjectNames = new List<string>();
                _logger.LogInformation($"GetByPage: Bắt đầu kiểm tra {subjectNames.Count} subject(s)");
                foreach (var subjectName in subjectNames)
                {
                    _logger.LogInformation($"GetByPage: Đang kiểm tra subject: '{subjectName}'");
                    if (IsValidArchiveType(subjectName))
                    {
                        _logger.LogInformation($"GetByPage: ✓ Subject '{subjectName}' hợp lệ, thêm vào validSubjectNames");
                        validSubjectNames.Add(subjectName);
                    }
                    else
                    {
                        _logger.LogInformation($"GetByPage: ✗ Subject '{subjectName}' không hợp lệ, bỏ qua");
                    }
                }
                _logger.LogInformation($"GetByPage: Sau khi kiểm tra, có {validSubjectNames.Count} subject(s) hợp lệ: {string.Join(", ", validSubjectNames)}");
                
                // An empty list of valid subjects empties the document set entirely rather than
                // skipping the filter, so every later step sees zero documents.
                if (validSubjectNames.Any())
                {
                    // Membership here is exact string equality against subjects that passed the
                    // keyword test. Documents whose Subject is null or empty never survive this
                    // step.
                    documents = documents.Where(d => validSubjectNames.Contains(d.Subject)).ToList();
                    _logger.LogInformation($"GetByPage: Đã filter theo archive type hợp lệ (chỉ hồ sơ gốc), còn lại {documents.Count} documents");
                }
                else
                {
                    _logger.LogWarning("GetByPage: Không có subject nào hợp lệ! Không có documents nào khớp với loại hồ sơ gốc.");
                    documents = new List<Document>();
                }
            }

            // Filter by UserOwnerId - Cải thiện logic filter
            if (userId != null)
            {
                // Chuyển đổi userId thành string để so sánh chính xác
                var userIdStr = userId.Value.ToString();
                
                // Kiểm tra chính xác UserOwnerId: phải bằng chính xác userId
                // Không cho phép filter tùy tiện, chỉ lấy documents có UserOwnerId chính xác
                var filteredDocuments = documents.Where(d => 
                {
                    // Log để debug
                    var userIdMatch = d.UserOwnerId == userIdStr;
                    _logger.LogDebug($"GetByPage: Document ID {d.Id}, UserOwnerId: '{d.UserOwnerId}', Filter userId: '{userIdStr}', Match: {userIdMatch}");
                    return userIdMatch;
                }).ToList();
                
                _logger.LogInformation($"GetByPage: Đã filter userId {userId}: {filteredDocuments.Count} documents (từ {documents.Count} documents)");
                
                // Nếu không tìm thấy documents, log để debug
                if (filteredDocuments.Count == 0 && documents.Count > 0)
                {
                    // Samples only the first five documents, so the logged owner ids are a hint,
                    // not the full set.
                    var sampleUserOwnerIds = documents.Take(5).Select(d => d.UserOwnerId).Distinct().ToList();
                    _logger.LogWarning($"GetByPage: Không tìm thấy documents nào với userId {userId}. Mẫu UserOwnerId trong documents: {string.Join(", ", sampleUserOwnerIds)}");
                }
                
                documents = filteredDocuments;
            }
            
            // Get archives for mapping - load tất cả archives để đảm bảo có đủ dữ liệu
            // Load tất cả archives không filter IsDeleted để đảm bảo có đủ dữ liệu cho path building
            var archives = _archivesRepo.Entities.ToList();
            _logger.LogInformation($"GetByPage: Đã load {archives.Count} archives từ database (bao gồm cả đã xóa)");
            
            // Log sample archives
            if (archives.Any())
            {
                var sampleArchives = archives.Take(10).Select(a => $"Id={a.Id}, Name={a.Name}, ParentId={a.ParentId}, TypeOf={a.TypeOf}, MerchantId={a.MerchantId}, IsDeleted={a.IsDeleted}").ToList();
                _logger.LogInformation($"GetByPage: Sample archives: {string.Join(" | ", sampleArchives)}");
                
                // Tìm archive cụ thể nếu có ArchiveId từ documents
                if (documents.Any() && documents.First().ArchiveIds != null)
                {
                    var firstArchiveId = documents.First().ArchiveIds.Value;
                    var specificArchive = archives.FirstOrDefault(a => a.Id == firstArchiveId);
                    if (specificArchive != null)
                    {
                        _logger.LogInformation($"GetByPage: Found specific Archive for ArchiveIds {firstArchiveId}: Id={specificArchive.Id}, Name={specificArchive.Name}, ParentId={specificArchive.ParentId}, IsDeleted={specificArchive.IsDeleted}");
                        if (specificArchive.ParentId.HasValue)
                        {
                            var parent = archives.FirstOrDefault(a => a.Id == specificArchive.ParentId.Value);
                            if (parent != null)
                            {
                                _logger.LogInformation($"GetByPage: Found parent Archive: Id={parent.Id}, Name={parent.Name}, ParentId={parent.ParentId}, IsDeleted={parent.IsDeleted}");
                            }
                            else
                            {
                                _logger.LogWarning($"GetByPage: Parent Archive {specificArchive.ParentId.Value} not found in archives list!");
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"GetByPage: Archive {firstArchiveId} not found in archives list! Document path sẽ là 'Chưa phân loại'");
                        // Check if archive is deleted
                        var allArchivesIncludingDeleted = _archivesRepo.Entities.ToList();
                        var deletedArchive = allArchivesIncludingDeleted.FirstOrDefault(a => a.Id == firstArchiveId);
                        if (deletedArchive != null)
                        {
                            _logger.LogWarning($"GetByPage: Archive {firstArchiveId} exists but IsDeleted={deletedArchive.IsDeleted}");
                        }
                    }
                }
            }

            // Group by User and Path - với logic chiết chọn file
            
            var userGroups = documents.GroupBy(d => d.UserId);
            var finalReports = new List<LaborReport>();
            
            _logger.LogInformation($"GetByPage: Bắt đầu tính toán labor reports cho {userGroups.Count()} users với {documents.Count} documents");

            foreach (var userGroup in userGroups)
            {
                // UserId is never null here, because the initial query keeps only documents with a
                // user.
                var userId_group = userGroup.Key;
                var userDocuments = userGroup.ToList();
                
                _logger.LogInformation($"GetByPage: [Step 1] Processing User {userId_group} với {userDocuments.Count} documents");
                
                var user = _unitOfWork.Users.Find(userId_group);
                // Falls back to "User {id}" when Find returns no user, so a report row is still
                // labelled.
                var userName = user != null ? $"{user.FirstName} {user.LastName}" : $"User {userId_group}";
                _logger.LogInformation($"GetByPage: [Step 1] User name: {userName}");
                
                // Step 1: Lấy tất cả documents gốc (csvpath = "root")
                // Lọc các file thuộc loại hồ sơ gốc
                var rootDocuments = userDocuments
                    .Where(d => string.Equals(d.CsvPath, "root", StringComparison.OrdinalIgnoreCase))
                    .Where(d => IsValidArchiveType(d.Subject))
                    .ToList();
                
                _logger.LogInformation($"GetByPage: [Step 1] Tìm thấy {rootDocuments.Count} documents gốc (csvpath = 'root') cho user {userId_group}");
                foreach (var rd in rootDocuments)
                {
                    _logger.LogInformation($"GetByPage: [Step 1] Root document - Id: {rd.Id}, Subject: {rd.Subject}, ArchiveIds: {rd.ArchiveIds}, CsvPath: '{rd.CsvPath}'");
                }
                
                // Counts documents per folder path for the current user. It is recreated for each
                // user, so counts never mix between users.
                var finalPathDict = new Dictionary<string, int>();
                
                // Step 2: Xử lý documents gốc (csvpath = "root")
                if (rootDocuments.Any())
                {
                    // Root documents without ArchiveIds are dropped here and counted nowhere.
                    var rootDocsWithParent = rootDocuments.Where(d => d.ArchiveIds.HasValue).ToList();
                    _logger.LogInformation($"GetByPage: [Step 2] Root documents có ArchiveIds: {rootDocsWithParent.Count}");
                    
                    foreach (var rootDoc in rootDocsWithParent)
                    {
                        int archiveId = rootDoc.ArchiveIds!.Value;
                        var archive = archives.FirstOrDefault(a => a.Id == archiveId);
                        
                        // Lấy tên từ archive
                        string path = "Chưa phân loại";
                        if (archive != null)
                        {
                            var names = new List<string>();
                            var current = archive;
                            int depth = 0;
                            
                            // Build từ ngược lên: parent -> child
                            while (current != null && depth < 50)
                            {
                                // Inserting at the front puts the root first: archive "B" whose
                                // parent is "A" yields "A/B/".
                                names.Insert(0, current.Name);
                                
                                if (current.ParentId.HasValue)
                                {
                                    // If a ParentId points to an id missing from the list, current
                                    // becomes null. The loop then ends and the path starts at the
                                    // last archive found.
                                    current = archives.FirstOrDefault(a => a.Id == current.ParentId.Value);
                                }
                                else
                                {
                                    break;
                                }
                                depth++;
                            }
                            
                            // Every path ends with "/", so the same folder always produces the
                            // same dictionary key.
                            path = string.Join("/", names) + "/";
                        }
                        
                        _logger.LogInformation($"GetByPage: [Step 2] Root Document {rootDoc.Id}: Path = '{path}', ArchiveIds = {archiveId}");
                        
                        // Increments the count for an existing path, or starts it at 1.
                        if (finalPathDict.ContainsKey(path))
                        {
                            finalPathDict[path]++;
                        }
                        else
                        {
                            finalPathDict[path] = 1;
                        }
                    }
                }
                
                // Step 3: Xử lý documents ratio (csvpath != "root")
                var ratioDocuments = userDocuments
                    .Where(d => !string.Equals(d.CsvPath, "root", StringComparison.OrdinalIgnoreCase))
                    .Where(d => IsValidArchiveType(d.Subject))
                    .ToList();
                
                if (ratioDocuments.Any())
                {
                    _logger.LogInformation($"GetByPage: [Step 3] Tìm thấy {ratioDocuments.Count} documents ratio (csvpath != 'root') cho user {userId_group}");
                    
                    var ratioDocsWithArchiveIds = ratioDocuments.Where(d => d.ArchiveIds.HasValue).ToList();
                    
                    foreach (var ratioDoc in ratioDocsWithArchiveIds)
                    {
                        // ArchiveIds is known to have a value here, because of the HasValue filter
                        // just above.
                        int ratioArchiveId = ratioDoc.ArchiveIds!.Value;
                        var ratioArchive = archives.FirstOrDefault(a => a.Id == ratioArchiveId);
                        
                        if (ratioArchive == null)
                        {
                            _logger.LogWarning($"GetByPage: [Step 3] Ratio Document {ratioDoc.Id}: Archive {ratioArchiveId} không tìm thấy, bỏ qua");
                            continue;
                        }
                        
                        // Build path cho ratio document
                        var names = new List<string>();
                        var current = ratioArchive;
                        int depth = 0;
                        
                        // Same bounded walk as for root documents, so root and ratio documents in
                        // one folder add up under the same path key.
                        while (current != null && depth < 50)
                        {
                            names.Insert(0, current.Name);
                            
                            if (current.ParentId.HasValue)
                            {
                                current = archives.FirstOrDefault(a => a.Id == current.ParentId.Value);
                            }
                            else
                            {
                                break;
                            }
                            depth++;
                        }
                        
                        var path = string.Join("/", names) + "/";
                        _logger.LogInformation($"GetByPage: [Step 3] Ratio Document {ratioDoc.Id}: Path = '{path}'");
                        
                        if (finalPathDict.ContainsKey(path))
                        {
                            finalPathDict[path]++;
                        }
                        else
                        {
                            finalPathDict[path] = 1;
                        }
                    }
                }
            }

            _logger.LogInformation($"GetByPage: Tổng cộng tạo {finalReports.Count} labor reports");
            
            // Sort using LINQ helper
            var sortedReports = finalReports.OrderBy(r => r.FullName).ThenBy(r => r.LaborReportItems.First().Path).ToList();
            
            result.data = sortedReports;

            _logger.LogInformation($"GetByPage: Hoàn thành, trả về {sortedReports.Count} reports");
            result.meta = new Meta()
            {
                error_code = 200,
                error_message = null
            };

            // Every result leaves through this return or the catch below; the catch puts the
            // exception message and stack trace in error_message.
            return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetByPage: Lỗi khi xử lý dữ liệu");
                return new DefaultResponse()
                {
                    meta = new Meta()
                    {
                        error_code = 500,
                        error_message = ex.Message + " - " + ex.StackTrace
                    }
                };
            }
        }
        

        #region CalculateWorkHours
        /// <summary>
        /// Hours worked are the end time minus the start time, minus the lunch break in hours,
        /// never below zero. For example, 08:00 to 17:30 with a 1.5 break gives 8.0. A null lunch
        /// break counts as 0. A missing start or end gives 0. An end earlier than the start, as in
        /// an overnight shift, also clamps to 0.
        /// </summary>
        private double CalculateWorkHours(TimeSpan? hourStart, TimeSpan? hourEnd, double? lunchBreak)
        {
            if (hourStart.HasValue && hourEnd.HasValue)
            {
                var totalHours = (hourEnd.Value - hourStart.Value).TotalHours;
                var breakHours = lunchBreak.GetValueOrDefault();
                return Math.Max(0, totalHours - breakHours);
            }
            return 0;
        }
        #endregion

        #region GetPathS3
        /// <summary>
        /// Builds "Root/Child/" by recursing up ParentId, root first. An id not in the list
        /// contributes "", so an empty list always yields "".
        /// </summary>
        private string GetPathS3(List<Archive> archives, int parentId)
        {
            var archive = archives.FirstOrDefault(x => x.Id == parentId);
            if (archive != null)
            {
                var parentPath = archive.ParentId.HasValue ? GetPathS3(archives, archive.ParentId.Value) : "";
                return $"{parentPath}{archive.Name}/";
            }
            return "";
        }
        #endregion

        #region IsValidArchiveType
        /// <summary>
        /// Kiểm tra subject có thuộc loại hồ sơ gốc không (hồ sơ nhân sự, hồ sơ tài chính, pháp lý, đầu tư, dự án)
        /// </summary>
        private bool IsValidArchiveType(string? subjectName)
        {
            if (string.IsNullOrEmpty(subjectName))
                return false;
            
            // Danh sách các từ khóa cho loại hồ sơ gốc
            var hoSoNhanSuKeywords = new[] { "Nhân sự" };
            var hoSoTaiChinhKeywords = new[] { "tài chính", "tai chinh" };
            var hoSoPhapLyKeywords = new[] { "pháp lý", "phap ly" };
            var hoSoDauTuKeywords = new[] { "đầu tư", "dau tu" };
            var hoSoDuAnKeywords = new[] { "dự án", "du an" };
            
            // Kiểm tra có chứa từ khóa của hồ sơ gốc không
            var containsHoSoNhanSu = hoSoNhanSuKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoTaiChinh = hoSoTaiChinhKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoPhapLy = hoSoPhapLyKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoDauTu = hoSoDauTuKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoDuAn = hoSoDuAnKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            
            // Runs for every subject checked and for every document in the per-user steps, so log
            // volume grows with the document count.
            _logger.LogInformation($"IsValidArchiveType: Checking subject '{subjectName}' - Hồ sơ nhân sự: {containsHoSoNhanSu}, Tài chính: {containsHoSoTaiChinh}, Pháp lý: {containsHoSoPhapLy}, Đầu tư: {containsHoSoDauTu}, Dự án: {containsHoSoDuAn}");
            
            return containsHoSoNhanSu || containsHoSoTaiChinh || containsHoSoPhapLy || containsHoSoDauTu || containsHoSoDuAn;
        }
        
        /// <summary>
        /// Kiểm tra có chứa từ khóa không (ignore case)
        /// </summary>
        private bool ContainsIgnoreCase(string text, string keyword)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(keyword))
                return false;
            
            return text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        #endregion

        /// <summary>
        /// Never throws to the caller. On any failure it returns the stream as it stood, which is
        /// empty if rendering did not finish. A data failure alone still renders the template with
        /// no report rows and a total of 0.
        /// </summary>
        public async Task<MemoryStream> ExportExcel(UserClaims? userClaims, string dateStart, string dateEnd, int? userId = null, int? archiveType = null)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                string fileNameWithExtension = "BCNC.xlsx";
                string folderName = _configuration["AppSettings:templates"];
                string webRootPath = _hostingEnvironment.WebRootPath;
                // The folder setting is joined to WebRootPath by plain concatenation, so it must
                // begin with a path separator for the template to be found.
                string newPath = webRootPath + folderName;
                string fullPath = System.IO.Path.Combine(newPath, fileNameWithExtension);

                var reports = new List<LaborReport>();
                // Get data from GetByPage instead of calling database directly
                try
                {
                    _logger.LogInformation($"ExportExcel: Bắt đầu xuất Excel với dateStart: {dateStart}, dateEnd: {dateEnd}, userId: {userId}, archiveType: {archiveType}");
                    
                    // Parse dates with better handling
                    DateTime? startDate = null;
                    DateTime? endDate = null;
                    
                    // The literal "undefined" is treated like a missing date. An unparsable string
                    // also leaves the date null, so that side of the range is silently unfiltered.
                    if (!string.IsNullOrEmpty(dateStart) && dateStart != "undefined")
                    {
                        // Parse date from format yyyy/MM/dd (e.g. 2026/02/03) - JavaScript toLocaleDateString('en-CA').replace(/-/g,'/')
                        if (DateTime.TryParseExact(dateStart, new[] { "yyyy/MM/dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedStart))
                        {
                            startDate = parsedStart;
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(dateEnd) && dateEnd != "undefined")
                    {
                        // Parse date from format yyyy/MM/dd (e.g. 2026/02/03) - JavaScript toLocaleDateString('en-CA').replace(/-/g,'/')
                        if (DateTime.TryParseExact(dateEnd, new[] { "yyyy/MM/dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedEnd))
                        {
                            endDate = parsedEnd;
                        }
                    }
                    
                    // The filter is applied in GetByPage: the start is cut to midnight and the end
                    // extended to the last tick of its day.
                    var paging = new FilteredPaginationWithDate
                    {
                        dateStart = startDate, // GetByPage sẽ tự xử lý start of day cho DateStart
                        dateEnd = endDate     // GetByPage sẽ tự xử lý end of day cho DateEnd
                    };
                    
                    _logger.LogInformation($"ExportExcel: Paging object - dateStart: {paging.dateStart}, dateEnd: {paging.dateEnd}, userId: {userId}, archiveType: {archiveType}");
                    
                    var response = await GetByPage(userClaims, paging, userId, archiveType);
                    
                    // Reads Count by reflection only for the log; data of any other shape logs
                    // "null".
                    _logger.LogInformation($"ExportExcel: Response từ GetByPage - error_code: {response.meta.error_code}, data count: {response.data?.GetType().GetProperty("Count")?.GetValue(response.data) ?? "null"}");
                    
                    if (response.meta.error_code == 200 && response.data != null)
                    {
                        // Data of a type other than List<LaborReport> yields an empty list, not an
                        // error.
                        reports = response.data as List<LaborReport> ?? new List<LaborReport>();
                        _logger.LogInformation($"ExportExcel: Đã lấy được {reports.Count} labor reports");
                        
                        // Log chi tiết từng report
                        foreach (var report in reports)
                        {
                            _logger.LogInformation($"ExportExcel: LaborReport - FullName: {report.FullName}, UserId: {report.UserId}, TotalFile: {report.TotalFile}, LaborReportItems count: {report.LaborReportItems?.Count ?? 0}");
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"ExportExcel: GetByPage trả về không thành công - error_code: {response.meta.error_code}, error_message: {response.meta.error_message}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Lỗi khi xử lý dữ liệu xuất Excel: {ex.Message}");
                    _logger.LogError($"Stack trace: {ex.StackTrace}");
                }
                _logger.LogInformation($"ExportExcel: Chuẩn bị xuất Excel với {reports.Count} labor reports");
                // Sheet 0, with row 4 as the first data row. That template row supplies the cell
                // styles for the totals row.
                ms = ExportExcelReportRenderingExcel(fullPath, 0, 4, reports, dateStart, dateEnd);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Có lỗi xảy ra khi xuất excel báo cáo nhân công: {ex.Message}");
                _logger.LogError($"Stack trace: {ex.StackTrace}");
            }
            return ms;
        }


        /// <summary>
        /// Attendance records and documents are loaded in full and filtered in memory. Month null
        /// means the whole year. Days must be non-null, or Contains throws and the method returns
        /// 500. No matching attendance returns 404 before any documents are read.
        /// </summary>
        public async Task<DefaultResponse> GetAverageProdution(GetAverageProdution request, UserClaims userClaims)
        {
            DefaultResponse result = new DefaultResponse();
            try
            {
                // Get all attendances for the user within the date range
                var allAttendances = await _attendanceRepo.GetModelListAsync();
                var attendances = allAttendances.Where(x =>
                    !x.IsDeleted &&
                    x.UserId == userClaims.UserID &&
                    x.DateWork.Year == request.Year &&
                    (request.Month == null || x.DateWork.Month == request.Month) &&
                    request.Days.Contains(x.DateWork.Day)
                ).ToList();

                if (!attendances.Any())
                {
                    result.meta.error_code = 404;
                    result.meta.error_message = "No attendance records found for specified criteria";
                    return result;
                }

                // Get all AttendanceIds
                var attendanceIds = attendances.Select(x => x.Id).ToList();

                // Get all documents that have AttendanceIds matching the attendances
                var allDocuments = await _documentRepo.GetModelListAsync();

                // Debug: Log documents with AttendanceIds
                _logger.LogInformation($"DEBUG - Documents with AttendanceIds after filtering: {allDocuments.Where(x => x.AttendanceIds != null).Count()}");

                // Log some sample documents for debugging
                var sampleDocs = allDocuments.Take(5).ToList();
                foreach (var doc in sampleDocs)
                {
                    _logger.LogInformation($"DEBUG - Sample Document {doc.Id}: DateCheckedDocument={doc.DateCheckedDocument}, CreatedAt={doc.CreatedAt}, AttendanceIds={doc.AttendanceIds}");
                }
                var documentsWithAttendanceIds = allDocuments.Where(x => x.AttendanceIds != null).ToList();
                // Computed for the debug log only; the statistics below use the result of match.
                var matchingDocuments = documentsWithAttendanceIds.Where(x => attendanceIds.Contains(x.AttendanceIds.Value)).ToList();

                _logger.LogInformation($"DEBUG - Documents with AttendanceIds that match attendances: {matchingDocuments.Count}");

                var userDocuments = match(allDocuments, userClaims, attendanceIds);
                _logger.LogInformation($"DEBUG - Total documents that match all criteria: {userDocuments.Count()}");

                // Get all unit price items to calculate total cost
                var allUnitPriceItems = await _unitPriceItemRepo.GetModelListAsync();
                var unitPriceItems = allUnitPriceItems.Where(x => !x.IsDeleted).ToList();

                // Group by date and calculate statistics
                var groupedData = attendances.GroupJoin(
                    userDocuments,
                    attendance => new
                    {
                        Date = attendance.DateWork.Date,
                        UserId = attendance.UserId
                    },
                    document => new
                    {
                        Date = document.AttendanceIds.HasValue ? attendances.FirstOrDefault(a => a.Id == document.AttendanceIds.Value)?.DateWork.Date ?? DateTime.MinValue : DateTime.MinValue,
                        UserId = document.AttendanceIds.HasValue ? attendances.FirstOrDefault(a => a.Id == document.AttendanceIds.Value)?.UserId : null
                    },
                    (attendance, docs) => new
                    {
                        AttendanceId = attendance.Id,
                        Date = attendance.DateWork.Date,
                        UserId = attendance.UserId,
                        HourStart = attendance.HourStart,
                        HourEnd = attendance.HourEnd,
                        LunchBreak = attendance.LunchBreak,
                        Documents = docs.ToList()
                    }
                ).Select(item => new
                {
                    item.AttendanceId,
                    item.Date,
                    item.UserId,
                    item.HourStart,
                    item.HourEnd,
                    item.LunchBreak,
                    Documents = item.Documents,
                    // Debug info
                    DocumentCount = item.Documents.Count,
                    SampleDocDates = item.Documents.Take(3).Select(d => d.DateCheckedDocument?.ToString() ?? "null").ToList()
                }).ToList();

                // Log debug info for matching
                foreach (var item in groupedData.Take(5))
                {
                    _logger.LogInformation($"DEBUG - AttendanceId: {item.AttendanceId}, Date: {item.Date}, UserId: {item.UserId}, DocumentCount: {item.DocumentCount}, Sample doc dates: {string.Join(", ", item.SampleDocDates)}");
                }

                // Calculate statistics for each date
                var statistics = groupedData.Select(item =>
                {
                    // Calculate work hours from attendance
                    var workHours = CalculateWorkHours(item.HourStart, item.HourEnd, item.LunchBreak);

                    // Calculate productivity (files per hour)
                    var totalFiles = item.Documents.Count;
                    // Files per hour rounded to 2 places: 20 files over 8 hours gives 2.5. Zero
                    // hours gives 0 instead of dividing by zero.
                    var averagePerHour = workHours > 0 ? Math.Round((double)totalFiles / workHours, 2) : 0;

                    // Calculate total cost (chi phí)
                    double totalCost = 0;
                    foreach (var doc in item.Documents)
                    {
                        // A document whose price item is missing or deleted adds nothing to the
                        // cost. A null PageCount also adds nothing.
                        var unitPriceItem = unitPriceItems.FirstOrDefault(x => x.Id == doc.UnitPriceItemId);
                        if (unitPriceItem != null)
                        {
                            var pageCount = doc.PageCount ?? 0;
                            // Cost is the unit price times the page count: 12 pages at 1500 gives
                            // 18000.
                            totalCost += (double)(unitPriceItem.Price * pageCount);
                        }
                    }

                    return new ItemDataAverageProdution
                    {
                        Date = item.Date.ToString("yyyy-MM-dd"),
                        FilesProcessed = totalFiles,
                        HoursWorked = Math.Round(workHours, 2),
                        FilesPerHour = averagePerHour,
                        TotalCost = Math.Round(totalCost, 2)
                    };
                }).ToList();

                result.data = statistics;
                result.meta.error_code = 200;
                result.meta.error_message = "Successfully retrieved labor statistics";
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in GetAverageProdution: {ex.Message}");
                result.meta.error_code = 500;
                result.meta.error_message = $"Error retrieving labor statistics: {ex.Message}";
            }
            return result;
        }

        /// <summary>
        /// Unlike GetAverageProdution, an empty attendance set is not a 404. The report comes back
        /// with empty details and zero totals.
        /// </summary>
        public async Task<DefaultResponse> GetLaborReport(GetLaborReport request, UserClaims userClaims)
        {
            DefaultResponse result = new DefaultResponse();
            try
            {
                // Get all attendances for the user within the date range
                var allAttendances = await _attendanceRepo.GetModelListAsync();
                var attendances = allAttendances.Where(x =>
                    !x.IsDeleted &&
                    x.UserId == userClaims.UserID &&
                    x.DateWork.Year == request.Year &&
                    (request.Month == null || x.DateWork.Month == request.Month) &&
                    request.Days.Contains(x.DateWork.Day)
                ).ToList();

                // Get all documents that have AttendanceIds matching the attendances
                var allDocuments = await _documentRepo.GetModelListAsync();
                var attendanceIds = attendances.Select(x => x.Id).ToList();
                var userDocuments = match(allDocuments, userClaims, attendanceIds);

                // Debug: Log matching results
                _logger.LogInformation($"DEBUG GetLaborReport - Attendances found: {attendances.Count}");
                _logger.LogInformation($"DEBUG GetLaborReport - Documents found: {userDocuments.Count}");
                _logger.LogInformation($"DEBUG GetLaborReport - AttendanceIds: {string.Join(",", attendanceIds)}");

                // Get all unit price items to calculate total cost
                var allUnitPriceItems = await _unitPriceItemRepo.GetModelListAsync();
                var unitPriceItems = allUnitPriceItems.Where(x => !x.IsDeleted).ToList();

                // Create response data with user info and work details
                var reportData = new
                {
                    User = new
                    {
                        UserId = userClaims.UserID,
                        FullName = userClaims.FullName ?? userClaims.Username
                    },
                    Request = new
                    {
                        Year = request.Year,
                        Month = request.Month,
                        Days = request.Days
                    },
                    WorkDetails = attendances.Select(attendance => new
                    {
                        AttendanceId = attendance.Id,
                        Date = attendance.DateWork.ToString("yyyy-MM-dd"),
                        HourStart = FormatTimeToHourMinute(attendance.HourStart),
                        HourEnd = FormatTimeToHourMinute(attendance.HourEnd),
                        LunchBreak = attendance.LunchBreak,
                        WorkHours = CalculateWorkHours(attendance.HourStart, attendance.HourEnd, attendance.LunchBreak),
                        DocumentsProcessed = userDocuments.Count(d => d.AttendanceIds == attendance.Id),
                        Documents = allDocuments
                            .Where(d => d.AttendanceIds == attendance.Id)
                            .Select(doc =>
                            {
                                var unitPriceItem = unitPriceItems.FirstOrDefault(x => x.Id == doc.UnitPriceItemId);
                                var pageCount = doc.PageCount ?? 0;
                                // Same price times pages rule, with 0 when the price item is
                                // missing or deleted.
                                var totalCost = unitPriceItem != null ? (double)(unitPriceItem.Price * pageCount) : 0;

                                return new
                                {
                                    DocumentId = doc.Id,
                                    DateChecked = doc.DateCheckedDocument?.ToString("yyyy-MM-dd"),
                                    CreatedAt = doc.CreatedAt.ToString("yyyy-MM-dd"),
                                    PageCount = pageCount,
                                    UnitPriceItemId = doc.UnitPriceItemId,
                                    Price = unitPriceItem?.Price ?? 0,
                                    IsCheckedStamp = doc.IsCheckedStamp,
                                    IsCheckedSign = doc.IsCheckedSign,
                                    TotalCost = Math.Round(totalCost, 2)
                                };
                            }).ToList()
                    }).ToList(),
                    Summary = new
                    {
                        TotalDaysWorked = attendances.Count,
                        TotalDocumentsProcessed = userDocuments.Count,
                        TotalHoursWorked = attendances.Sum(a => CalculateWorkHours(a.HourStart, a.HourEnd, a.LunchBreak)),
                        TotalCost = Math.Round(userDocuments.Sum(doc =>
                        {
                            var unitPriceItem = unitPriceItems.FirstOrDefault(x => x.Id == doc.UnitPriceItemId);
                            var pageCount = doc.PageCount ?? 0;
                            return unitPriceItem != null ? (double)(unitPriceItem.Price * pageCount) : 0;
                        }), 2),
                        AveragePerHour = attendances.Sum(a => CalculateWorkHours(a.HourStart, a.HourEnd, a.LunchBreak)) > 0
                            ? Math.Round(userDocuments.Count / attendances.Sum(a => CalculateWorkHours(a.HourStart, a.HourEnd, a.LunchBreak)), 2)
                            : 0
                    }
                };

                result.data = reportData;
                result.meta.error_code = 200;
                result.meta.error_message = "Successfully retrieved user labor report";
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in GetLaborReport: {ex.Message}");
                result.meta.error_code = 500;
                result.meta.error_message = $"Error retrieving user labor report: {ex.Message}";
            }
            return result;
        }

        #region FormatTimeToHourMinute
        // Hàm chuyển TimeSpan/DateTime thành chuỗi HH:mm để hiển thị user-friendly
        private string FormatTimeToHourMinute(object? timeValue)
        {
            if (timeValue == null)
                return null;

            if (timeValue is TimeSpan timeSpan)
            {
                // TimeSpan -> "22:00"
                return $"{timeSpan.Hours:D2}:{timeSpan.Minutes:D2}";
            }

            if (timeValue is DateTime dateTime)
            {
                // DateTime -> time part -> "22:00"
                return dateTime.ToString("HH:mm");
            }

            if (timeValue is string strTime)
            {
                // Thử parse string thành TimeSpan hoặc DateTime
                if (TimeSpan.TryParse(strTime, out var ts))
                {
                    return $"{ts.Hours:D2}:{ts.Minutes:D2}";
                }
                if (DateTime.TryParse(strTime, out var dt))
                {
                    return dt.ToString("HH:mm");
                }
            }

            // Fallback: convert to double (nếu là số giờ thập phân)
            if (timeValue is double || timeValue is float || timeValue is decimal)
            {
                double hourDouble = Convert.ToDouble(timeValue);
                int hours = (int)hourDouble;
                int minutes = (int)((hourDouble - hours) * 60);
                return $"{hours:D2}:{minutes:D2}";
            }

            return timeValue.ToString();
        }
        #endregion

        #region ExportExcelReportRenderingExcel
        /// <summary>
        /// Layout written: an optional date-range line in row 1, a totals row at rowStart, then for
        /// each report a bold row with the name and total, followed by numbered item rows holding
        /// the file count and path.
        /// </summary>
        private MemoryStream ExportExcelReportRenderingExcel(string templatePath, int sheetNumber, int rowStart, List<LaborReport> laborReports, string dateStart, string dateEnd)
        {
            try
            {
                // The template is opened read-only, and the result is written to memory, so the
                // template file on disk is never modified.
                FileStream file = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
                XSSFWorkbook workbook = new XSSFWorkbook(file, false);
                var sheetT = workbook.GetSheetAt(sheetNumber);
                IFormulaEvaluator evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
                var startRow = rowStart;

                if (sheetT != null)
                {
                    var l = laborReports;
                    int totalRow = l.Count;
                    int totalColumn = 3;
                    try
                    {
                        // The date line is written only when neither date is the literal
                        // "undefined". CreateRow replaces row 1 of the template, and only column 1
                        // gets text.
                        if (dateStart != "undefined" && dateEnd != "undefined")
                        {
                            var rowMerge = (XSSFRow)sheetT.CreateRow(1);
                            for (var i = 0; i < totalColumn; i++)
                            {
                                // Tạo ô mới cho từng cột
                                var cellMerge = rowMerge.CreateCell(i);

                                if (i == 1)
                                {
                                    rowMerge.GetCell(i).SetCellValue($"Từ ngày: {dateStart} - {dateEnd}");
                                }
                            }
                        }

                        // Styles must be read from the template row before CreateRow below
                        // replaces that same row, or they are lost. The template row must have
                        // cells 0 to 2, or GetCell returns null and the styling fails.
                        List<ICellStyle> cellStyles = new List<ICellStyle>();
                        for (var i = 0; i < totalColumn; i++)
                        {
                            cellStyles.Add(sheetT.GetRow(rowStart).GetCell(i).CellStyle);
                        }
                        XSSFRow row0 = (XSSFRow)sheetT.CreateRow(startRow);
                        for (int j = 0; j < totalColumn; j++)
                        {
                            var cell0 = row0.CreateCell(j);
                            cell0.CellStyle = cellStyles[j];
                            if (j == 0)
                            {
                                row0.GetCell(j).SetCellValue("Tổng");
                            } else if (j == 1)
                            {
                                // The grand total is written as text here, while report rows write
                                // TotalFile as a number.
                                row0.GetCell(j).SetCellValue(l.Select(x => x.TotalFile).Sum().ToString());
                            }
                            else if (j == 2) 
                            {
                                row0.GetCell(j).SetCellValue("");
                            }
                        }
                        // Each row written advances startRow, so the rows for every report follow
                        // straight on from the one before.
                        startRow += 1;

                        for (var k = 0; k < l.Count; k++)
                        {
                            // A failure in one report is logged and the loop moves on. Rows
                            // already written for that report stay, and the next report starts at
                            // the current startRow.
                            try
                            {
                                XSSFRow row = (XSSFRow)sheetT.CreateRow(startRow);

                                for (int j = 0; j < totalColumn; j++)
                                {
                                    var cell1 = row.CreateCell(j);
                                    // A new style and font are added to the workbook for every
                                    // cell, so the style count grows with the number of rows
                                    // exported.
                                    var cellstyle1 = workbook.CreateCellStyle();
                                    cellstyle1.Alignment = HorizontalAlignment.Center;
                                    cellstyle1.BorderBottom = BorderStyle.Thin;
                                    cellstyle1.BorderLeft = BorderStyle.Thin;
                                    cellstyle1.BorderRight = BorderStyle.Thin;
                                    cellstyle1.BorderTop = BorderStyle.Thin;
                                    var boldFont = workbook.CreateFont();
                                    boldFont.IsBold = true;
                                    cellstyle1.SetFont(boldFont);
                                    cell1.CellStyle = cellstyle1;
                                    if (j == 0)
                                    {
                                        cell1.SetCellValue(l[k].FullName);
                                    } else if (j == 1)
                                    {
                                        cell1.SetCellValue(l[k].TotalFile);
                                    } else if (j == 2)
                                    {
                                        cell1.SetCellValue("");
                                    }
                                }
                                startRow += 1;
                                if (l[k].LaborReportItems != null)
                                {
                                    var laborReportItems = l[k].LaborReportItems;
                                    for (var i = 0; i < laborReportItems.Count(); i++)
                                    {
                                        XSSFRow row1 = (XSSFRow)sheetT.CreateRow(startRow);

                                        for (int j = 0; j < totalColumn; j++)
                                        {
                                            var cell1 = row1.CreateCell(j);
                                            var cellstyle1 = workbook.CreateCellStyle();
                                            cellstyle1.Alignment = HorizontalAlignment.Center;
                                            cellstyle1.BorderBottom = BorderStyle.Thin;
                                            cellstyle1.BorderLeft = BorderStyle.Thin;
                                            cellstyle1.BorderRight = BorderStyle.Thin;
                                            cellstyle1.BorderTop = BorderStyle.Thin;
                                            cell1.CellStyle = cellstyle1;
                                            if (j == 0)
                                            {
                                                // Item rows are numbered from 1 within each report.
                                                cell1.SetCellValue((i + 1).ToString());
                                            }
                                            else if (j == 1)
                                            {
                                                cell1.SetCellValue(laborReportItems[i].QtyFile.ToString());
                                            }
                                            else if (j == 2)
                                            {
                                                // The path column alone is left-aligned; other cells
                                                // stay centred.
                                                cellstyle1.Alignment = HorizontalAlignment.Left; // Căn trái cho cột "Đường dẫn"
                                                cell1.CellStyle = cellstyle1;
                                                cell1.SetCellValue(laborReportItems[i].Path);
                                            }
                                        }
                                        startRow += 1;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.LogError($"Exception:" + e.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError($"Exception:" + e.Message);
                    }
                }
                // Makes Excel recalculate any template formulas when the file is opened, because
                // cells were changed without evaluating them.
                sheetT.ForceFormulaRecalculation = true;
                MemoryStream ms = new MemoryStream();
                // The stream is left open, with its position at the end, so a reader must seek
                // back to 0 first.
                workbook.Write(ms, false);
                return ms;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Có lỗi xảy ra khi xuất excel báo cáo nhân công: {ex.Message}");
                // Rethrows, so ExportExcel's catch logs the failure and returns its empty stream.
                throw;
            }
        }
        #endregion

        public async Task<DefaultResponse> GetDocumentCheckedResult(DocumentCheckedResultRequest request, UserClaims userClaims)
        {
            DefaultResponse result = new DefaultResponse();
            try
            {
                // Get all completed documents that have results
                var allDocuments = await _documentRepo.GetModelListAsync();
                var completedDocuments = allDocuments.Where(x =>
                    !x.IsDeleted &&
                    x.StatusCheck == (int)StatusDocumentChecked.Completed
                ).ToList();

                // Apply filters
                if (request.DateStart.HasValue)
                {
                    // The range is on DateCheckedDocument, compared as is, with no end-of-day
                    // extension. When either bound is set, documents without a check date are
                    // excluded, because a comparison with null is false.
                    completedDocuments = completedDocuments.Where(x => x.DateCheckedDocument >= request.DateStart.Value).ToList();
                }

                if (request.DateEnd.HasValue)
                {
                    completedDocuments = completedDocuments.Where(x => x.DateCheckedDocument <= request.DateEnd.Value).ToList();
                }

                if (request.UserId.HasValue)
                {
                    completedDocuments = completedDocuments.Where(x => x.UserId == request.UserId.Value).ToList();
                }

                if (request.UnitPriceItemId.HasValue)
                {
                    completedDocuments = completedDocuments.Where(x => x.UnitPriceItemId == request.UnitPriceItemId.Value).ToList();
                }

                // Get all unit price items to calculate total cost
                var allUnitPriceItems = await _unitPriceItemRepo.GetModelListAsync();
                var unitPriceItems = allUnitPriceItems.Where(x => !x.IsDeleted).ToList();

                // Create results with user and work details
                var results = completedDocuments.Select(document =>
                {
                    var unitPriceItem = unitPriceItems.FirstOrDefault(x => x.Id == document.UnitPriceItemId);

                    // Calculate total cost for this document
                    var pageCount = document.PageCount ?? 0;
                    var totalCost = unitPriceItem != null ? (double)(unitPriceItem.Price * pageCount) : 0;

                    return new DocumentCheckedResult
                    {
                        DocumentId = document.Id,
                        DocumentName = $"Document_{document.Id}",
                        DateChecked = (document.DateCheckedDocument ?? document.CreatedAt).ToString("yyyy-MM-dd"),
                        PageCount = document.PageCount ?? 0,
                        UnitPriceItemId = document.UnitPriceItemId ?? 0,
                        UnitPriceItemName = unitPriceItem?.Name ?? $"Unit_{document.UnitPriceItemId}",
                        Price = unitPriceItem?.Price ?? 0,
                        TotalCost = Math.Round(totalCost, 2),
                        IsCheckedStamp = document.IsCheckedStamp,
                        IsCheckedSign = document.IsCheckedSign
                    };
                }).ToList();

                // Create summary
                var totalDocuments = results.Count;
                var totalPages = results.Sum(x => x.PageCount);
                var totalCostSum = results.Sum(x => x.TotalCost);

                var resultData = new DocumentCheckedResultResponse
                {
                    Results = results,
                    Summary = new
                    {
                        TotalDocuments = totalDocuments,
                        TotalPages = totalPages,
                        TotalCost = Math.Round(totalCostSum, 2),
                        AverageCostPerDocument = totalDocuments > 0 ? Math.Round(totalCostSum / totalDocuments, 2) : 0
                    }
                };

                result.data = resultData;
                result.meta.error_code = 200;
                result.meta.error_message = "Successfully retrieved document checked results";
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in GetDocumentCheckedResult: {ex.Message}");
                result.meta.error_code = 500;
                result.meta.error_message = $"Error retrieving document checked results: {ex.Message}";
            }
            return result;
        }

        public async Task<DefaultResponse> GetCheckedReportDocument(CheckedReportDocumentRequest request, UserClaims userClaims)
        {
            DefaultResponse result = new DefaultResponse();
            try
            {
                // Get all completed documents with results
                var allDocuments = await _documentRepo.GetModelListAsync();

                // Debug: Log total documents
                _logger.LogInformation($"DEBUG - GetModelListAsync returned {allDocuments.Count()} total documents");

                var query = allDocuments.Where(x =>
                    !x.IsDeleted &&
                    x.StatusCheck == (int)StatusDocumentChecked.Completed &&
                    x.UserId != null);

                _logger.LogInformation($"DEBUG - After initial filters: {query.Count()} documents");

                // Apply filters
                if (request.DateStart != null && request.DateEnd != null)
                {
                    // Filters only when both dates are given, using raw CreatedAt with no
                    // end-of-day extension.
                    query = query.Where(d =>
                        d.CreatedAt >= request.DateStart &&
                        d.CreatedAt <= request.DateEnd);
                }

                if (request.UserId != null)
                {
                    query = query.Where(x => x.UserId == request.UserId.Value);
                }

                // Filter by archive type based on subject/document type
                if (request.ArchiveType != null)
                {
                    // Map archive type to subject/document type filter
                    var archiveTypeMapping = new Dictionary<int?, string?>
                    {
                        { 1, "Hồ sơ Nhân sự" },
                        { 2, "Hồ sơ Tài Chính" },
                        { 5, "Hồ sơ Pháp Lý" },
                        { 7, "Hồ sơ Đầu tư" },
                        { 10, "Hồ sơ Dự án" }
                    };

                    if (archiveTypeMapping.TryGetValue(request.ArchiveType, out var subjectName))
                    {
                        if (!string.IsNullOrEmpty(subjectName))
                        {
                            query = query.Where(x => x.Subject == subjectName);
                        }
                    }
                    else
                    {
                        // For types not mapped, use TypeOf or other matching
                        query = query.Where(x => x.TypeOf == request.ArchiveType.Value);
                    }
                }

                if (request.UnitPriceItemId.HasValue)
                {
                    query = query.Where(x => x.UnitPriceItemId == request.UnitPriceItemId.Value);
                }



                // Group by category (ArchiveIds or TypeOf) and UserId
                var groupedData = query
                    .GroupBy(x => new
                    {
                        CategoryKey = x.ArchiveIds ?? x.TypeOf ?? 0,
                        UserId = x.UserId ?? 0
                    })
                    .Select(g => new CheckedReportDocumentResult
                    {
                        CategoryId = g.Key.CategoryKey,
                        CategoryName = GetLaborReportCategoryName(g.Key.CategoryKey),
                        UserId = g.Key.UserId,
                        UserName = g.Key.UserId > 0 ? GetUserName(g.Key.UserId) : "Không xác định",
                        TotalFiles = g.Count(),
                        TotalImages = g.Where(x => x.CsvPath?.ToLower().Contains("null") == true).Count(),
                        TotalPages = (int?)g.Sum(x => x.PageCount ?? 0),
                        TotalCost = g.Sum(x =>
                        {
                            var pageCount = x.PageCount ?? 0;
                            // Cost is charged only when a positive UnitPriceItemId is set; a null
                            // price on the navigation contributes 0.
                            return x.UnitPriceItemId != null && x.UnitPriceItemId > 0
                                ? (double)(x.UnitPriceItem?.Price ?? 0) * pageCount
                                : 0;
                        })
                    })
                    .OrderBy(g => g.CategoryId)
                    .ThenBy(g => g.UserId)
                    .ToList();

                // Calculate summary
                var totalRecords = groupedData.Count;
                var totalFiles = groupedData.Sum(x => x.TotalFiles);
                var totalImages = groupedData.Sum(x => x.TotalImages);
                var totalPages = (int)groupedData.Sum(x => x.TotalPages ?? 0);

                var resultData = new CheckedReportDocumentResponse
                {
                    Results = groupedData,
                    Summary = new
                    {
                        TotalRecords = totalRecords,
                        TotalFiles = totalFiles,
                        TotalImages = totalImages,
                        TotalPages = totalPages
                    }
                };

                result.data = resultData;
                result.meta.error_code = 200;
                result.meta.error_message = "Successfully retrieved checked report document";
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in GetCheckedReportDocument: {ex.Message}");
                result.meta.error_code = 500;
                result.meta.error_message = $"Error retrieving checked report document: {ex.Message}";
            }
            return result;
        }

        /// <summary>
        /// The name is built from the key alone, so "Category_5" could stand for either an archive
        /// id or a type value.
        /// </summary>
        private string GetLaborReportCategoryName(int categoryKey)
        {
            return $"Category_{categoryKey}";
        }
    }
}

/*
 * Produces labor and checking reports from completed documents, attendance records and unit price
 * items. Most methods load whole tables through the repositories, then filter, group and total
 * them in memory with LINQ. A document is priced as its unit price item's Price times its
 * PageCount. GetByPage also filters by subject through IsValidArchiveType and walks the archive
 * tree by ParentId to build slash-separated folder paths. The attendance-based reports use match
 * to pick the documents tied to the selected attendance ids. Results go back in a DefaultResponse
 * whose meta carries 200 on success and 500 with exception text on failure; GetByPage1 has no try
 * block.
 */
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
        /// <summary>
        /// Keeps non-deleted, completed documents that have a UserId, then groups them twice. First
        /// it groups by user and ArchiveIds to count files per group. Then it groups those items by
        /// the path GetPathS3 returns, so each LaborReport sums the counts of every group that
        /// shares a path. GetPathS3 is given an empty archive list and ArchiveIds, or 0 when it is
        /// null.
        /// </summary>
        public async Task<DefaultResponse> GetByPage1(UserClaims? userClaims, FilteredPaginationWithDate paging)
        {
            DefaultResponse result = new DefaultResponse();
            var query = _documentRepo.Entities
                .Where(o => !o.IsDeleted && o.StatusCheck == (int)StatusDocumentChecked.Completed && o.UserId != null);

            // Filter by date range
            if (paging.dateStart != null && paging.dateEnd != null)
            {
                // The date filter applies only when both ends are present, and it compares the raw
                // values without widening dateEnd to the end of its day.
                query = query.Where(o => o.CreatedAt >= paging.dateStart && o.CreatedAt <= paging.dateEnd);
            }

            // ToList executes the query here; both groupings below run in memory.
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

            // Success is reported with error_code 200 and a null message.
            result.meta = new Meta()
            {
                error_code = 200,
                error_message = null
            };

            return result;
        }

        /// <summary>
        /// Loads completed documents that have a user, and narrows them by date, by subjects that
        /// IsValidArchiveType accepts and, optionally, by UserOwnerId. It then loads every archive
        /// and, for each UserId, counts that user's documents per archive path. Any exception
        /// returns a fresh 500 response.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(UserClaims? userClaims, FilteredPaginationWithDate paging, int? userId = null, int? archiveType = null)
        {
            try
            {
                // The response is created inside the try, so the catch branch builds its own
                // response instead of reusing this one.
                DefaultResponse result = new DefaultResponse();
            
            // Get all documents from document table that are completed and have user assigned
            var documentQuery = _documentRepo.Entities
                .Where(o => !o.IsDeleted && o.StatusCheck == (int)StatusDocumentChecked.Completed && o.UserId != null);

            // Filter by date range using document.CreatedAt (start of day and end of day)
            if (paging.dateStart != null && paging.dateEnd != null)
            {
                // Start of day: 00:00:00 (e.g. 2026-02-03 00:00:00), End of day: 23:59:59
                var dateStart = paging.dateStart.Value.Date;
                // Date drops the time part and AddDays(1).AddTicks(-1) moves to the last tick of
                // that day. A dateEnd of 3 Feb 14:30 becomes 3 Feb 23:59:59.9999999, so the whole
                // end day is included.
                var dateEnd = paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1); // End of the day
                documentQuery = documentQuery.Where(d => d.CreatedAt >= dateStart && d.CreatedAt <= dateEnd);
                _logger.LogInformation($"GetByPage: Filter by CreatedAt - dateStart: {dateStart}, dateEnd: {dateEnd}");
            }
            else if (paging.dateStart != null)
            {
                // With only a start bound, the raw dateStart is used as given, without truncating
                // it to midnight as the two-bound case does.
                documentQuery = documentQuery.Where(d => d.CreatedAt >= paging.dateStart);
            }
            else if (paging.dateEnd != null)
            {
                // Same end-of-day widening as in the two-bound case.
                var dateEnd = paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1);
                documentQuery = documentQuery.Where(d => d.CreatedAt <= dateEnd);
            }

            // The query is executed here; every filter after this point works on the in-memory
            // list.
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
                // Each distinct subject is checked once, so IsValidArchiveType runs once per
                // subject rather than once per document.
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
                
                // Either way, documents whose Subject is null or empty are dropped, because they
                // never enter validSubjectNames. When no subject passes, the list becomes empty.
                if (validSubjectNames.Any())
                {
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
                    // UserOwnerId is a string compared ordinally with userId's decimal text, so an
                    // owner stored as "07" or " 7" does not match userId 7.
                    return userIdMatch;
                }).ToList();
                
                _logger.LogInformation($"GetByPage: Đã filter userId {userId}: {filteredDocuments.Count} documents (từ {documents.Count} documents)");
                
                // Nếu không tìm thấy documents, log để debug
                if (filteredDocuments.Count == 0 && documents.Count > 0)
                {
                    // Only the first five documents are sampled, and Distinct can leave fewer than
                    // five ids.
                    var sampleUserOwnerIds = documents.Take(5).Select(d => d.UserOwnerId).Distinct().ToList();
                    _logger.LogWarning($"GetByPage: Không tìm thấy documents nào với userId {userId}. Mẫu UserOwnerId trong documents: {string.Join(", ", sampleUserOwnerIds)}");
                }
                
                // From here on, documents holds only the requested owner's records, even when that
                // leaves none.
                documents = filteredDocuments;
            }
            
            // Get archives for mapping - load tất cả archives để đảm bảo có đủ dữ liệu
            // Load tất cả archives không filter IsDeleted để đảm bảo có đủ dữ liệu cho path building
            var archives = _archivesRepo.Entities.ToList();
            // The whole archive table is loaded once and reused for every path lookup below, each
            // of which is a linear FirstOrDefault search.
            _logger.LogInformation($"GetByPage: Đã load {archives.Count} archives từ database (bao gồm cả đã xóa)");
            
            // Log sample archives
            if (archives.Any())
            {
                var sampleArchives = archives.Take(10).Select(a => $"Id={a.Id}, Name={a.Name}, ParentId={a.ParentId}, TypeOf={a.TypeOf}, MerchantId={a.MerchantId}, IsDeleted={a.IsDeleted}").ToList();
                _logger.LogInformation($"GetByPage: Sample archives: {string.Join(" | ", sampleArchives)}");
                
                // Tìm archive cụ thể nếu có ArchiveId từ documents
                if (documents.Any() && documents.First().ArchiveIds != null)
                {
                    // Only the first document's archive and its direct parent are inspected, and
                    // only for logging; nothing here changes the result.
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

            // Documents are processed per UserId, and each user's counts are kept separately from
            // those of other users.
            foreach (var userGroup in userGroups)
            {
                var userId_group = userGroup.Key;
                var userDocuments = userGroup.ToList();
                
                _logger.LogInformation($"GetByPage: [Step 1] Processing User {userId_group} với {userDocuments.Count} documents");
                
                var user = _unitOfWork.Users.Find(userId_group);
                // When Find returns null, the label falls back to "User" followed by the id.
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
                
                // Maps a folder path to the number of this user's documents filed under it, for
                // both root and non-root documents. The dictionary is recreated for each user.
                var finalPathDict = new Dictionary<string, int>();
                
                // Step 2: Xử lý documents gốc (csvpath = "root")
                if (rootDocuments.Any())
                {
                    // Root documents without ArchiveIds are skipped, not counted under the
                    // fallback path.
                    var rootDocsWithParent = rootDocuments.Where(d => d.ArchiveIds.HasValue).ToList();
                    _logger.LogInformation($"GetByPage: [Step 2] Root documents có ArchiveIds: {rootDocsWithParent.Count}");
                    
                    foreach (var rootDoc in rootDocsWithParent)
                    {
                        int archiveId = rootDoc.ArchiveIds!.Value;
                        var archive = archives.FirstOrDefault(a => a.Id == archiveId);
                        
                        // Lấy tên từ archive
                        string path = "Chưa phân loại";
                        // A root document whose archive id is missing from the table still counts,
                        // under the "Chưa phân loại" path.
                        if (archive != null)
                        {
                            var names = new List<string>();
                            var current = archive;
                            // Names are prepended while following ParentId upward. For archive C
                            // with parent B with parent A the list becomes [A, B, C] and the path
                            // becomes "A/B/C/". The walk stops at a node without ParentId, at a
                            // ParentId not found (current becomes null), or after at most 50
                            // names, which also bounds a cyclic chain.
                            int depth = 0;
                            
                            // Build từ ngược lên: parent -> child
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
                            
                            // A trailing slash is always appended, so a top-level archive named A
                            // gives "A/".
                            path = string.Join("/", names) + "/";
                        }
                        
                        _logger.LogInformation($"GetByPage: [Step 2] Root Document {rootDoc.Id}: Path = '{path}', ArchiveIds = {archiveId}");
                        
                        // The first document on a path sets its count to 1, and each later one
                        // adds 1.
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
                    
                    // Non-root documents without ArchiveIds are skipped.
                    var ratioDocsWithArchiveIds = ratioDocuments.Where(d => d.ArchiveIds.HasValue).ToList();
                    
                    foreach (var ratioDoc in ratioDocsWithArchiveIds)
                    {
                        int ratioArchiveId = ratioDoc.ArchiveIds!.Value;
                        var ratioArchive = archives.FirstOrDefault(a => a.Id == ratioArchiveId);
                        
                        // Unlike root documents, a non-root document whose archive is missing is
                        // not counted at all.
                        if (ratioArchive == null)
                        {
                            _logger.LogWarning($"GetByPage: [Step 3] Ratio Document {ratioDoc.Id}: Archive {ratioArchiveId} không tìm thấy, bỏ qua");
                            continue;
                        }
                        
                        // Build path cho ratio document
                        var names = new List<string>();
                        var current = ratioArchive;
                        int depth = 0;
                        
                        // Same upward walk and 50-name bound as for root documents.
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
                        
                        // The path format matches the root case, so root and non-root documents in
                        // the same folder share one key and one count.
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
            
            // The list is ordered by FullName and then by the first item's Path; First() requires
            // each report to hold at least one item.
            result.data = sortedReports;

            _logger.LogInformation($"GetByPage: Hoàn thành, trả về {sortedReports.Count} reports");
            // Success meta uses error_code 200 with a null message.
            result.meta = new Meta()
            {
                error_code = 200,
                error_message = null
            };

            return result;
            }
            catch (Exception ex)
            {
                // The exception is logged as an object here, and the response below puts both the
                // message and the stack trace in error_message, leaving data unset.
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

        /// <summary>
        /// Selects the caller's non-deleted attendances in request.Year whose day is listed in
        /// Days, in any month when Month is null. For example, Month null with Days [1, 15] selects
        /// the 1st and 15th of every month. A null Days list throws and ends in the 500 branch.
        /// Each selected attendance then yields one row with the files linked to it, hours worked,
        /// files per hour and page-based cost.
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
                    // When no attendance matches, a 404 meta is returned and data is left unset.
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
                var matchingDocuments = documentsWithAttendanceIds.Where(x => attendanceIds.Contains(x.AttendanceIds.Value)).ToList();

                _logger.LogInformation($"DEBUG - Documents with AttendanceIds that match attendances: {matchingDocuments.Count}");

                // match receives the whole document list, the caller and the attendance ids, and
                // returns the documents that feed every statistic below. In the GroupJoin, a
                // document is keyed by the date and user of the attendance its AttendanceIds
                // points to. If two selected attendances share a date and user, each of them
                // therefore receives the documents of both.
                var userDocuments = match(allDocuments, userClaims, attendanceIds);
                _logger.LogInformation($"DEBUG - Total documents that match all criteria: {userDocuments.Count()}");

                // Get all unit price items to calculate total cost
                var allUnitPriceItems = await _unitPriceItemRepo.GetModelListAsync();
                // Only non-deleted unit price items take part in pricing, so a document pointing
                // at a deleted item adds no cost.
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
                    // Files per hour is 0 when the computed hours are not positive. For example,
                    // 12 files over 7.5 hours gives 1.6.
                    var averagePerHour = workHours > 0 ? Math.Round((double)totalFiles / workHours, 2) : 0;

                    // Calculate total cost (chi phí)
                    double totalCost = 0;
                    foreach (var doc in item.Documents)
                    {
                        // Each document adds Price × PageCount when its UnitPriceItemId matches a
                        // loaded item. A missing item adds 0, and a null PageCount counts as 0
                        // pages; for example, price 500 with 12 pages adds 6,000.
                        var unitPriceItem = unitPriceItems.FirstOrDefault(x => x.Id == doc.UnitPriceItemId);
                        if (unitPriceItem != null)
                        {
                            var pageCount = doc.PageCount ?? 0;
                            totalCost += (double)(unitPriceItem.Price * pageCount);
                        }
                    }

                    // The date is rendered as yyyy-MM-dd, and hours and cost are rounded to two
                    // decimals.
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
                // Only the message is logged, and the same text goes to the client in meta.
                _logger.LogError($"Error in GetAverageProdution: {ex.Message}");
                result.meta.error_code = 500;
                result.meta.error_message = $"Error retrieving labor statistics: {ex.Message}";
            }
            return result;
        }

        /// <summary>
        /// Uses the same attendance selection as GetAverageProdution but without the 404 branch. An
        /// empty selection therefore returns empty WorkDetails with zero days, zero hours and an
        /// AveragePerHour of 0. FullName falls back to Username when the claim has none.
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
                // The documents match returns drive DocumentsProcessed and every figure in
                // Summary.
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
                                // The cost is 0 when the unit price item is missing or deleted;
                                // otherwise it is Price × PageCount, with a null PageCount
                                // counting as 0.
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
                            // Same pricing rule as the per-document cost above, summed over the
                            // matched documents and then rounded to two decimals.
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

        /// <summary>
        /// Filters non-deleted, completed documents by optional bounds on DateCheckedDocument, by
        /// UserId and by UnitPriceItemId. It then prices each document and adds totals and an
        /// average cost per document.
        /// </summary>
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
                    // A lifted comparison with null is false, so once either date bound is given,
                    // documents whose DateCheckedDocument is null are dropped.
                    completedDocuments = completedDocuments.Where(x => x.DateCheckedDocument >= request.DateStart.Value).ToList();
                }

                if (request.DateEnd.HasValue)
                {
                    // DateEnd is compared as given, so a DateEnd at midnight excludes documents
                    // checked later that same day.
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

                    // DateChecked falls back to CreatedAt. A null UnitPriceItemId is reported as
                    // 0, and an unknown item's name is built from "Unit_" and the id.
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

                // The average is 0 when no documents remain. For example, 3 documents costing
                // 9,000 in total give 3,000.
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

        /// <summary>
        /// Filters non-deleted, completed documents that have a user by an optional CreatedAt range
        /// (both ends required), user, archive type and unit price item. It then groups them by
        /// category key (ArchiveIds, else TypeOf, else 0) and UserId. TotalImages counts documents
        /// whose CsvPath contains "null" in any letter case. The result is ordered by category and
        /// then by user.
        /// </summary>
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

                // query is a deferred LINQ chain, so this Count and the later grouping each
                // enumerate it separately.
                _logger.LogInformation($"DEBUG - After initial filters: {query.Count()} documents");

                // Apply filters
                if (request.DateStart != null && request.DateEnd != null)
                {
                    // The bounds are compared exactly, with no end-of-day widening.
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

                    // Types 1, 2, 5, 7 and 10 filter on an exact Subject text match. Any other
                    // ArchiveType filters documents whose TypeOf equals it.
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
                            // This cost reads Price from the document's UnitPriceItem reference,
                            // not from a loaded price list. It is 0 when UnitPriceItemId is null
                            // or not positive, or when that reference is null.
                            var pageCount = x.PageCount ?? 0;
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
                // Each group's page total is nullable, so a null counts as 0 before the sum is
                // converted to int.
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
        /// Builds the label from the key alone, so 12 becomes "Category_12"; no table is consulted.
        /// </summary>
        private string GetLaborReportCategoryName(int categoryKey)
        {
            return $"Category_{categoryKey}";
        }
    }
}

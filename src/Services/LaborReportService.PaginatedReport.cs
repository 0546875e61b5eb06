/*
 * Builds a per-user report of approved documents and which folders they were filed in. Child
 * archives are filtered by type and, below role level 1, by company. Approved documents updated
 * inside a date window are loaded into memory and screened by file name, then joined to those
 * archives on folder id. The joined rows are grouped by the updater's id and name, with a
 * per-directory file count for each group. An optional search term narrows both the users and
 * their directory lists. The result goes into a DefaultResponse along with the row count, and any
 * exception is logged and returned as status 500.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        /// <summary>
        /// Of paging, only dateStart, dateEnd and query are read, and the whole matching list is
        /// returned without slicing.
        /// </summary>
        public async Task<DefaultResponse> GetPaginatedLaborReport(
          UserClaims userClaims,
          FilteredPaginationWithDate paging,
          int? userId,
          int? archiveType)
        {
            DefaultResponse fin = new DefaultResponse();
            try
            {
                // 1. Tạo base query (chỉ filter IsChildren và archiveType)
                var archives = _archivesRepo.All(true)
                    .Where(a => a.IsChildren);

                // When no archive type is given, only archives of Type 1 are counted.
                if (archiveType.HasValue)
                {
                    archives = archives.Where(a => a.Type == archiveType.Value);
                }
                else
                {
                    archives = archives.Where(a => a.Type == 1);
                }

                // Role level 1 sees archives of every company, and every other level sees only its
                // own companyId.
                if (userClaims.roleLevel != 1)
                {
                    archives = archives.Where(a => a.CompanyId == userClaims.companyId);
                }

                // 2. Áp dụng filter ngày mặc định: Từ năm-1 đến tháng hiện tại
                DateTime fromDate = new DateTime(DateTime.Now.Year - 1, DateTime.Now.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
                // By default the window starts on day 1 of the current month one year back, so any
                // day of month M in year Y gives day 1 of M in Y-1 at midnight.
                if (paging.dateStart.HasValue)
                {
                    fromDate = DateTime.SpecifyKind(paging.dateStart.Value.Date, DateTimeKind.Unspecified);
                }

                // The default end is 23:59:59 on the last day of the current month, which
                // DaysInMonth supplies (29 for February in a leap year).
                DateTime toDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month), 23, 59, 59, DateTimeKind.Unspecified);
                if (paging.dateEnd.HasValue)
                {
                    // Adding a day and subtracting one tick moves the end to the last instant of
                    // dateEnd, so that day is included in full.
                    toDate = DateTime.SpecifyKind(paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified);
                }

                // ToList pulls the approved, date-bounded rows before the name filter, so ToLower
                // and Contains run in memory and a null FileName is kept. The join later matches
                // FolderId to archive Id, so documents with a null FolderId, or in folders outside
                // the filtered archives, drop out. TotalFile counts only Excel and Word types, but
                // UpdatedAt takes the latest of all the user's documents. Items are grouped by
                // FolderId together with directory, so two folders sharing a directory path give
                // separate entries.
                var documents = _documentRepo.All(true)
                    .Where(d => 
                        d.UpdatedBy != null &&
                        d.UpdatedById != null &&
                        d.CheckStatus == ApiEnums.StatusCheck.Approved &&
                        d.UpdatedAt >= fromDate &&
                        d.UpdatedAt <= toDate)
                    .ToList()
                    .Where(d => 
                        d.FileName == null || 
                         (!d.FileName.ToLower().Contains("bia") && 
                          !d.FileName.ToLower().Contains("ctkt") && 
                          !d.FileName.ToLower().Contains("mltl")))
                    .AsQueryable();

                // 4. Join trong bộ nhớ
                var joined = archives.ToList()
                    .Join(documents, a => (int?)a.Id, d => d.FolderId, 
                        (a, d) => new { a, d });

                // 5. Group trong bộ nhớ
                var grouped = joined.ToList()
                    .GroupBy(a => new { a.d.UpdatedById, a.d.UpdatedBy }, 
                        a => new { a.a, a.d });

                // 6. Select trong bộ nhớ
                var queryList = grouped.Select(g => new LaborReport
                {
                    FullName = g.Key.UpdatedBy,
                    UserId = g.Key.UpdatedById.Value,
                    TotalFile = g.Count(x => x.d.Type == ApiEnums.TypeDocument.Exel) +
                                g.Count(x => x.d.Type == ApiEnums.TypeDocument.Word),
                    UpdatedAt = g.Max(x => x.d.UpdatedAt),
                    LaborReportItems = g.Select(x => x.d)
                              .Where(d => (d.Type == ApiEnums.TypeDocument.Exel || d.Type == ApiEnums.TypeDocument.Word) &&
                                  !string.IsNullOrEmpty(d.Path))
                              .GroupBy(d => new { d.FolderId, FolderPath = Path.GetDirectoryName(d.Path) })
                              .Select(sub => new LaborReportItem
                              {
                                  Path = (sub.Key.FolderPath ?? string.Empty).Replace("\\", "/"),
                                  QtyFile = sub.Count()
                              }).OrderBy(i => i.Path)
                              .ToList()
                }).AsQueryable();

                // 7. Xử lý tìm kiếm (Search)
                string searchTerm = null;
                // A query of "1=1" means no search.
                if (!string.IsNullOrEmpty(paging.query) && paging.query != "1=1")
                {
                    // The decoded text is written back into paging.query, so the caller's object
                    // changes too.
                    paging.query = System.Web.HttpUtility.UrlDecode(paging.query);
                    searchTerm = paging.query;

                    if (paging.query.StartsWith("search="))
                    {
                        // Stripping the 7-character "search=" prefix turns "search=abc" into
                        // "abc". Any other text is used whole.
                        searchTerm = paging.query.Substring(7);
                    }

                    // A user stays when at least one of their item paths contains the term,
                    // ignoring case.
                    queryList = queryList.Where(r => r.LaborReportItems.Any(item => item.Path.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)));
                }

                // 8. Xử lý Filter userId truyền từ Controller (nếu có)
                if (userId.HasValue)
                {
                    queryList = queryList.Where(r => r.UserId == userId.Value);
                }

                //Get data
                var listItem = queryList.ToList();

                // After loading, each user's items are cut down to the matching paths. TotalFile
                // then becomes the sum of their QtyFile values, not the full Excel plus Word
                // count.
                if (!string.IsNullOrEmpty(searchTerm))
                {
                    foreach (var item in listItem)
                    {
                        item.LaborReportItems = item.LaborReportItems.Where(i => i.Path.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();
                        
                        item.TotalFile = item.LaborReportItems.Sum(item => item.QtyFile ?? 0);
                    }
                }

                // metadata holds the number of user rows, not the number of files.
                fin.metadata = listItem.Count();

                fin.data = listItem;

                fin.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError("Có lỗi xảy ra khi hiển thị danh sách báo cáo nhân công: " + ex.Message);
                _logger.LogError("Stack trace: " + ex.StackTrace);
                // On an exception, data stays unset and the message is returned with status 500.
                fin.meta = new Meta(500, ex.Message);
            }
            return fin;
        }
    }
}

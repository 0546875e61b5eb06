/*
 * Builds a labor report counting documents marked done per updating user within a date window,
 * limited to child archives and, for users whose role level is not 1, to archives of their own
 * company. Archives are joined to the filtered documents by folder id, grouped by updater, and
 * each group is split per archive into an item with a file count and one sample file path. Errors
 * are logged and returned as a 500 meta with the exception message.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Services.RepoService;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Models;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        public async Task<DefaultResponse> GetList(LaborReport paging, UserClaims userClaims)
        {
            var list = new DefaultResponse();
            try
            {
                var archives = _archivesRepo.All(true).Where(a => a.IsChildren).AsQueryable();
                
                // Default range: from the same month last year to the end of the current month
                var fromDate = new DateTime(DateTime.Now.Year - 1, DateTime.Now.Month, 1);
                // The default end is the last day of the current month at 23:59:59, so the window
                // spans the current month and the twelve months before it.
                var toDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month), 23, 59, 59);

                if (paging.dateStart.HasValue)
                {
                    fromDate = DateTime.SpecifyKind(paging.dateStart.Value.Date, DateTimeKind.Unspecified);
                }
                if (paging.dateEnd.HasValue)
                {
                    // Adding one day and removing one tick gives the last instant of the chosen
                    // day, so documents updated at any time on that day still pass the <= filter.
                    toDate = DateTime.SpecifyKind(paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified);
                }

                // Both UpdatedBy and UpdatedById must be non-null because they form the group key
                // and UserId reads UpdatedById.Value.
                var filteredDocs = _documentRepo.All(true)
                    .Where(d => d.UpdatedBy != null && d.UpdatedById != null
                      && d.CheckStatus == (int)ApiEnums.StatusCheck.Done
                      && d.UpdatedAt >= fromDate
                      && d.UpdatedAt <= toDate
                      );

                // Role level 1 skips the company filter and sees archives of every company.
                if (userClaims.roleLevel != 1)
                {
                    archives = archives.Where(a => a.CompanyId == userClaims.companyId);
                }

                // Grouping on the id and name pair gives one row per distinct pair. Each item's
                // Path is the first non-empty file path in that folder among the filtered
                // documents, or null if there is none.
                var aggregated = archives.Join(filteredDocs,
                                          a => (int?)a.Id,
                                          d => (int?)d.FolderId,
                                          (a, d) => new { a, d })
                                   .GroupBy(x => new { x.d.UpdatedById, x.d.UpdatedBy })
                                   .Select(g => new LaborReport
                                   {
                                       FullName = g.Key.UpdatedBy,
                                       UserId = g.Key.UpdatedById.Value,
                                       TotalFile = g.Count(),
                                       UpdatedAt = g.Max(x => x.d.UpdatedAt),
                                       LaborReportItems = g.GroupBy(x => x.a.Id).Select(sub => new LaborReportItem
                                       {
                                           Path = filteredDocs.Where(doc => doc.FolderId == sub.Key && doc.Path != null && doc.Path != "" && doc.Type == (int)ApiEnums.TypeDocument.File).Select(doc => doc.Path).FirstOrDefault(),
                                           QtyFile = sub.Count()
                                       }).ToList()
                                   }).AsQueryable();

                // Count runs as its own query before the rows are loaded, so metadata holds the
                // number of user rows.
                list.metadata = aggregated.Count();
                list.data = aggregated.ToList();
                list.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError("Có lỗi xảy ra khi hiển thị danh sách báo cáo nhân công: " + ex.Message);
                list.meta = new Meta(500, ex.Message);
            }
            return list;
        }
    }
}

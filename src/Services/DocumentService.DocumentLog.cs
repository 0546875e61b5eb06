/*
 * Builds one page of document activity log rows for the calling user and wraps it in a
 * DefaultResponse. A single query over non-deleted documents is narrowed step by step: by company
 * unless the user's roleLevel is 1, then by an optional dynamic predicate, a file name search and
 * a date range. The total is counted before a left join to archives by FolderId, which supplies
 * check users and dates when the archive's check flag is set. Each row then gets a MaxDate, the
 * latest of its scan, OCR, check and update times, used as the default sort. The rows are paged,
 * loaded and optionally reshaped by a dynamic select. Any exception is logged and turns the
 * response into a 500.
 */
using System.Web;
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.ViewModels.Entities;
using ALSAVAN.Shared.Queues;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using MessageResource = ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        public async Task<DefaultResponse> GetListDocumentLog(UserClaims userClaims, FilteredPaginationWithDate paging)
        {
            DefaultResponse result = new();
            try
            {
                // A null paging throws, but the catch below handles it: it logs the error and
                // overwrites meta with 500.
                if (paging == null)
                    throw new CommonException(MessageResource.BAD_REQUEST_MESSAGE, 400);

                // Meta is set to 200 up front, so only a later exception can replace it.
                result.meta = new Meta(200, "Thành công!");
                var query = _entityRepo.All(true).AsNoTracking().Where(d => (int)d.Status != (int)EntityStatusEnum.Deleted);
                // Users with roleLevel 1 see every company's documents; all others see only rows
                // with their own companyId.
                if (userClaims.roleLevel != 1)
                    query = query.Where(d => d.CompanyId == userClaims.companyId);
                
                // Filter by Query
                if (!string.IsNullOrEmpty(paging.query))
                {
                    // The decoded string is written back to paging, and System.Linq.Dynamic.Core
                    // parses it as a predicate over the document entity's properties.
                    paging.query = HttpUtility.UrlDecode(paging.query);
                    query = query.Where(paging.query);
                }
                
                // Search by file name
                if (!string.IsNullOrEmpty(paging.search))
                {
                    var searchTerm = paging.search.Trim();
                    query = query.Where(d => d.FileName != null && d.FileName.Contains(searchTerm));
                }
                
                // Date filtering
                if (paging.dateStart.HasValue || paging.dateEnd.HasValue)
                {
                    // A missing bound becomes MinValue or MaxValue, so only the given side
                    // constrains. An end value of 09:30 on some day becomes 23:59:59.9999999 of
                    // that day, which makes the end date inclusive.
                    var dateStart = paging.dateStart.HasValue ? paging.dateStart.Value.Date : DateTime.MinValue;
                    var dateEnd = paging.dateEnd.HasValue ? paging.dateEnd.Value.Date.AddDays(1).AddTicks(-1) : DateTime.MaxValue;
                    // A document matches if any one of the five timestamps falls in the range;
                    // null nullable timestamps never match.
                    query = query.Where(d => 
                        (d.CreatedAt >= dateStart && d.CreatedAt <= dateEnd) ||
                        (d.OcrAt != null && d.OcrAt.Value >= dateStart && d.OcrAt.Value <= dateEnd) ||
                        (d.DateCheck1 != null && d.DateCheck1.Value >= dateStart && d.DateCheck1.Value <= dateEnd) ||
                        (d.DateCheck2 != null && d.DateCheck2.Value >= dateStart && d.DateCheck2.Value <= dateEnd) ||
                        (d.ScanAt != null && d.ScanAt.Value >= dateStart && d.ScanAt.Value <= dateEnd)
                    );
                }

                // The count is taken after filtering but before paging, so metadata holds the
                // total number of matches, not the page size.
                result.metadata = await query.CountAsync();

                // Fetch Archives for joined logic
                var archives = _archivesRepository.All(true).AsNoTracking();

                // GroupJoin with DefaultIfEmpty().FirstOrDefault() works as a left join: a
                // document with no archive gets a null Archive, and if several archives match, the
                // first is taken.
                var doc = query.GroupJoin(
                    archives,
                    d => d.FolderId,
                    a => a.Id,
                    (d, archiveGroup) => new { Doc = d, Archive = archiveGroup.DefaultIfEmpty().FirstOrDefault() }
                );

                // Archive check data replaces the document's only when an archive exists and its
                // IsCheck1/IsCheck2 flag is true. The *Time fields feed the MaxDate calculation
                // below.
                var logs = doc.Select(x => new
                {
                    x.Doc.Id,
                    x.Doc.FileName,
                    x.Doc.UserScan,
                    x.Doc.ScanAt,
                    x.Doc.UserOcrBy,
                    x.Doc.OcrAt,
                    x.Doc.CreatedBy,
                    x.Doc.CreatedAt,
                    x.Doc.UpdatedAt,
                    x.Doc.UpdatedBy,
                    UserCheckBy1 = x.Archive != null && x.Archive.IsCheck1 == true ? x.Archive.UserCheckBy1 : x.Doc.UserCheckBy1,
                    DateCheck1 = x.Archive != null && x.Archive.IsCheck1 == true ? x.Archive.DateCheck1 : x.Doc.DateCheck1,
                    UserCheckBy2 = x.Archive != null && x.Archive.IsCheck2 == true ? x.Archive.UserCheckBy2 : x.Doc.UserCheckBy2,
                    DateCheck2 = x.Archive != null && x.Archive.IsCheck2 == true ? x.Archive.DateCheck2 : x.Doc.DateCheck2,
                    ScanTime = x.Doc.ScanAt,
                    OcrTime = x.Doc.OcrAt,
                    CheckTime2 = x.Archive != null && x.Archive.IsCheck2 == true ? x.Archive.DateCheck2 : x.Doc.DateCheck2,
                    CheckTime1 = x.Archive != null && x.Archive.IsCheck1 == true ? x.Archive.DateCheck1 : x.Doc.DateCheck1,
                    UpdateTime = x.Doc.UpdatedAt
                });

                // MaxDate takes the larger of max(Scan, Ocr) and max(Check2, Check1), with nulls
                // treated as MinValue, then compares that with UpdateTime. For example, with Scan
                // null, Ocr 10:00, Check1 11:00, Check2 null and Update 09:00: 10:00 against 11:00
                // gives 11:00, and 11:00 against 09:00 gives 11:00.
                var env = logs.Select(x => new
                {
                    x.Id,
                    x.FileName,
                    x.UserScan,
                    x.ScanAt,
                    x.UserOcrBy,
                    x.OcrAt,
                    x.CreatedBy,
                    x.UpdatedBy,
                    x.CreatedAt,
                    x.UpdatedAt,
                    x.UserCheckBy1,
                    x.DateCheck1,
                    x.UserCheckBy2,
                    x.DateCheck2,
                    MaxDate =
                        (((x.ScanTime ?? DateTime.MinValue) >= (x.OcrTime ?? DateTime.MinValue) ? (x.ScanTime ?? DateTime.MinValue) : (x.OcrTime ?? DateTime.MinValue))
                            >= ((x.CheckTime2 ?? DateTime.MinValue) >= (x.CheckTime1 ?? DateTime.MinValue) ? (x.CheckTime2 ?? DateTime.MinValue) : (x.CheckTime1 ?? DateTime.MinValue))
                            ? ((x.ScanTime ?? DateTime.MinValue) >= (x.OcrTime ?? DateTime.MinValue) ? (x.ScanTime ?? DateTime.MinValue) : (x.OcrTime ?? DateTime.MinValue))
                            : ((x.CheckTime2 ?? DateTime.MinValue) >= (x.CheckTime1 ?? DateTime.MinValue) ? (x.CheckTime2 ?? DateTime.MinValue) : (x.CheckTime1 ?? DateTime.MinValue)))
                        >= x.UpdateTime
                            ? (((x.ScanTime ?? DateTime.MinValue) >= (x.OcrTime ?? DateTime.MinValue) ? (x.ScanTime ?? DateTime.MinValue) : (x.OcrTime ?? DateTime.MinValue))
                                >= ((x.CheckTime2 ?? DateTime.MinValue) >= (x.CheckTime1 ?? DateTime.MinValue) ? (x.CheckTime2 ?? DateTime.MinValue) : (x.CheckTime1 ?? DateTime.MinValue))
                                ? ((x.ScanTime ?? DateTime.MinValue) >= (x.OcrTime ?? DateTime.MinValue) ? (x.ScanTime ?? DateTime.MinValue) : (x.OcrTime ?? DateTime.MinValue))
                                : ((x.CheckTime2 ?? DateTime.MinValue) >= (x.CheckTime1 ?? DateTime.MinValue) ? (x.CheckTime2 ?? DateTime.MinValue) : (x.CheckTime1 ?? DateTime.MinValue)))
                            : x.UpdateTime
                });

                // order_by is a dynamic LINQ ordering string over env's properties, including
                // MaxDate. Without it, the most recent activity comes first.
                if (!string.IsNullOrEmpty(paging.order_by))
                    env = env.OrderBy(paging.order_by);
                else
                    env = env.OrderByDescending(d => d.MaxDate);

                // page is 1-based: page 3 with size 20 skips 40 rows. A page_size of zero or less
                // returns every matching row.
                if (paging.page_size > 0)
                    env = env.Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);

                // The database query runs here; everything before it only composes the query.
                var meta = await env.ToListAsync();

                // This in-memory projection drops MaxDate, so it is available for sorting but
                // never returned.
                var tables = meta.Select((i, _) => new
                {
                    i.Id,
                    i.FileName,
                    i.UserScan,
                    i.ScanAt,
                    i.UserOcrBy,
                    i.OcrAt,
                    i.CreatedBy,
                    i.UpdatedBy,
                    i.CreatedAt,
                    i.UpdatedAt,
                    i.UserCheckBy1,
                    i.DateCheck1,
                    i.UserCheckBy2,
                    i.DateCheck2,
                }).ToList();

                if (!string.IsNullOrEmpty(paging.select))
                {
                    paging.select = HttpUtility.UrlDecode(paging.select);
                    // Wrapping the list turns "Id,FileName" into "new(Id,FileName)", which dynamic
                    // LINQ projects into objects with just those fields, over the already loaded
                    // rows.
                    paging.select = "new(" + paging.select + ")";
                    result.data = tables.AsQueryable().Select(paging.select);
                }
                else
                {
                    result.data = tables;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. data and metadata keep whatever was
                // assigned before the failure.
                _logger.LogError($"Lỗi khi lấy danh sách nhật ký tài liệu: {ex.Message}");
                result.meta = new Meta(500, MessageResource.ERROR_500_MESSAGE);
            }
            // The method returns a response in every case, with any error shown through meta.
            return result;
        }
    }
}

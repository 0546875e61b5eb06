/*
 * Builds three labor reports from documents, archives, attendance records and per-user unit price
 * settings read through the EF Core context, and most document queries skip documents whose
 * lowercased FileName contains any of three fixed markers. GetLaborReport recounts each user's
 * document folders against a filtered document set. GetAverageProduction pairs each user's daily
 * document counts with attended hours, and with a price and minimum document count taken from that
 * user's settings for one workflow. GetSalaryPayroll first prices each Done document from its
 * attendance day's rate, then adds per-day rows for DocumentFreelance users, and both passes share
 * one NumberOrder dictionary and one detail list. Default dates in the first and third methods
 * come from the current time shifted by Constants.TIME_ZONE.
 */
#pragma warning disable CS0168 // Variable is declared but never used
#pragma warning disable CS0219 // Variable is assigned but its value is never used
using ALSAVAN.Ocr.Api.DataAccess;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Entities.ViewEntities;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Resources;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Utils;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using static NPOI.HSSF.Util.HSSFColor;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        /// <summary>
        /// An expression-bodied property, so each read builds a new 07:00 span. Together with
        /// DEFAULT_HOUREND it describes a time of day rather than a duration.
        /// </summary>
        private TimeSpan DEFAULT_HOURSTART => new TimeSpan(07, 00, 00);
        private TimeSpan DEFAULT_HOUREND => new TimeSpan(16, 30, 00);
        /// <summary>
        /// Returns one LaborReport per user who has updated a document, with per-folder counts
        /// limited to the requested filters. Folder paths come from the unfiltered first query and
        /// counts come from the filtered second query. A user therefore stays in the result, with
        /// an empty item list and a TotalFile of 0, when none of their folders match.
        /// </summary>
        public async Task<ApiResult<IList<LaborReport>>> GetLaborReport(UserClaims userClaims, GetLaborReport request)
        {
            var result = new ApiResult<IList<LaborReport>>();
            // Today's date in the configured zone: the StaticUtils.DateTimeUtc result shifted by
            // Constants.TIME_ZONE hours, with the time dropped. Only the two defaults below read
            // it.
            var defaultDateNow = StaticUtils.DateTimeUtc(DateTime.UtcNow)
                    .AddHours(Constants.TIME_ZONE).Date;
            // These bounds apply only in the in-memory recount, because the second query filters
            // on the raw request dates. With no FromDate the second query loads every date, but
            // the recount still starts on the first of the current month. For example, with no
            // dates given, documents updated last month are loaded but count 0.
            var fromDate = request?.FromDate.HasValue == true
                ? DateTime.SpecifyKind(request.FromDate.Value.Date, DateTimeKind.Unspecified)
                : new DateTime(defaultDateNow.Year, defaultDateNow.Month, 1);

            // ToDate defaults to today. A given date is cut to midnight and marked Unspecified,
            // and the recount compares dates only, so the whole end day counts.
            var toDate = request?.ToDate.HasValue == true
                ? DateTime.SpecifyKind(request.ToDate.Value.Date, DateTimeKind.Unspecified)
                : defaultDateNow;
            // This first query groups every non-excluded document by user, with no date or
            // workflow filter. It only supplies the folder paths per user, and the counts it
            // produces are replaced in the loop below.
            var query = await (from d in _context.Documents
                               where !(d.FileName != null && (d.FileName.ToLower().Contains("bia") || d.FileName.ToLower().Contains("ctkt") || d.FileName.ToLower().Contains("mltl")))
                               where d.UpdatedById != null
                               join a in _context.Archives on d.FolderId equals a.Id
                               select new
                               {
                                   a,
                                   d,
                               }).AsNoTracking()
               .GroupBy(x => new
               {
                   x.d.UpdatedById,
                   x.d.UpdatedBy
               })
               .Select(g => new LaborReport
               {
                   FullName = g.Key.UpdatedBy,
                   UserId = g.Key.UpdatedById!.Value,
                   TotalFile = g.Count(x => x.d.Type == TypeDocument.BillPayment) + g.Count(x => x.d.Type == TypeDocument.InvoiceFromSaleReceipt),
                   UpdatedAt = g.Max(x => x.d.UpdatedAt),
                   LaborReportItems = g.Select(x => x.d)
                       .Where(d => (d.Type == TypeDocument.BillPayment || d.Type == TypeDocument.InvoiceFromSaleReceipt) && !string.IsNullOrEmpty(d.Path))
                       .GroupBy(d => new
                       {
                           d.FolderId,
                           FolderPath = Path.GetDirectoryName(d.Path)
                       })
                       .Select(sub => new LaborReportItem
                       {
                           Path = (sub.Key.FolderPath ?? string.Empty).Replace("\\", "/"),
                           QtyFile = sub.Count()
                       }).OrderBy(i => i.Path).ToList()
               }).ToListAsync();
            // The second query applies the request filters and is loaded fully into memory. A
            // folder match below relies on it, and a missing archive leaves ArchiveName null.
            var documents = await (
                from x in _context.Documents
                where !(x.FileName != null && (x.FileName.ToLower().Contains("bia") || x.FileName.ToLower().Contains("ctkt") || x.FileName.ToLower().Contains("mltl")))
                where
                    (request.WorkflowId == 0 || x.WorkflowId == request.WorkflowId) && x.UpdatedById > 0 &&
                    (request.TypeDocument == null || request.TypeDocument == x.Type) &&
                    (request.FromDate == null || x.UpdatedAt.Date >= request.FromDate.Value.Date) &&
                    (request.ToDate == null || x.UpdatedAt.Date <= request.ToDate.Value.Date)
                join a in _context.Archives
                    on x.FolderId equals a.Id into aGroup
                from a in aGroup.DefaultIfEmpty()
                select new
                {
                    // The projection keeps only the fields the recount reads. UpdatedById is
                    // already limited to positive values by the filter above.
                    x.UpdatedById,
                    x.UpdatedAt,
                    ArchiveName = a != null ? a.Name : null,
                    x.FileName,
                    x.Note
                }
            ).AsNoTracking()
             .ToListAsync();
            // When the first query is empty, this returns the freshly constructed result, which is
            // not marked as a success.
            if (!query.Any())
                return result;

            // Only the item list and TotalFile are rebuilt for each user. The rest of the
            // LaborReport, such as UpdatedAt, still reflects every document the first query saw,
            // with no filter applied.
            foreach (var item in query)
            {
                // Each folder path is recounted against the filtered documents. A document counts
                // only if its FileName contains the path and either its archive name or its Note
                // contains it too; the match ignores case.
                item.LaborReportItems = item.LaborReportItems
                    .Where(x => !string.IsNullOrEmpty(x.Path))
                    .Select(x =>
                    {
                        // The candidates for this folder are the user's own documents within
                        // fromDate..toDate whose FileName contains the folder path. Paths were
                        // converted to forward slashes, so a FileName stored with backslashes does
                        // not contain a multi-level path.
                        var filteredDocs = documents
                            .Where(d =>
                                d.FileName != null &&
                                d.FileName.Contains(x.Path, StringComparison.OrdinalIgnoreCase) &&
                                d.UpdatedById == item.UserId &&
                                d.UpdatedAt.Date >= fromDate.Date &&
                                d.UpdatedAt.Date <= toDate.Date)
                            .ToList();

                        // A document with no archive is never counted, even when its Note contains
                        // the path. For example, take path Kho/A, FileName Kho/A/01.pdf, archive
                        // name A and no Note. The archive name does not contain Kho/A, so the
                        // count stays 0.
                        var totalFile = filteredDocs
                            .Where(d => d.ArchiveName != null &&
                                        (d.ArchiveName.Contains(x.Path, StringComparison.OrdinalIgnoreCase) ||
                                         (d.Note != null && d.Note.Contains(x.Path, StringComparison.OrdinalIgnoreCase))))
                            .Count();

                        // A new item is built that keeps Path and carries the recounted QtyFile.
                        // Items that end at 0 are dropped right after.
                        return new LaborReportItem
                        {
                            Path = x.Path,
                            QtyFile = totalFile
                        };
                    })
                    .Where(i => i.QtyFile > 0)
                    .ToList();

                // The total is the sum of the recounted folder quantities. For example, folders
                // with 3 and 5 files give 8.
                item.TotalFile = item.LaborReportItems.Sum(x => x.QtyFile).GetValueOrDefault();
            }

            // Success is set only here, after every user has been recounted. Data is the list of
            // objects the first query produced, which now carry the recounted items and totals.
            return new ApiResult<IList<LaborReport>>
            {
                Success = true,
                StatusCode = Constants.API_RESULT_CODE_SUCCESS,
                Data = query
            };
        }

        /// <summary>
        /// Builds one AverageProduction row per user and day on which that user updated documents.
        /// Each row pairs the day's document counts with attended hours, and with a price and
        /// minimum document count taken from the user's unit price settings for the requested
        /// workflow. The request itself is changed, because ToDate and DateRangeType are filled in
        /// on it.
        /// </summary>
        public async Task<ApiResult<IList<AverageProduction>>> GetAverageProduction(UserClaims userClaims, GetAverageProdution request)
        {
            // Data starts as an empty list so the loop can add to it. The no-data exit below
            // returns it still empty.
            var result = new ApiResult<IList<AverageProduction>>
            {
                Data = new List<AverageProduction>()
            };
            // The default end date is UTC now plus 7 hours, with its time part kept. Documents are
            // compared by date, so every document from that day is still included.
            request.ToDate = request.ToDate ?? DateTime.UtcNow.AddHours(7);
            // The default is written back onto the request, so the caller sees it after the call.
            request.DateRangeType = request.DateRangeType ?? DateRangeType.Month;

            // When no range type is given, Month is used. The fallback to UtcNow never applies,
            // because ToDate was just set on the line above.
            var fromDate = GetFromDateByDateRangeType(request.DateRangeType, request.FromDate, request.ToDate ?? DateTime.UtcNow);

            // Attendance is loaded from fromDate's midnight up to ToDate, including ToDate's time
            // part. Only rows with both a start and an end hour are kept, so a day with one of
            // them missing adds no hours.
            var attendanceResultRaw = await (
                from att in _context.Attendances
                where att.WorkDate >= fromDate.Date && att.WorkDate <= request.ToDate && att.HourStart != null && att.HourEnd != null
                select new
                {
                    att.UserId,
                    att.WorkDate,
                    att.HourStart,
                    att.HourEnd,
                    att.LunchBreak
                }).AsNoTracking().ToListAsync();

            // The grouping runs after ToListAsync, so CalculateWorkHours runs as ordinary code on
            // each row. Several attendance rows for the same user and day add up to one
            // TotalHours.
            var attendanceResult = attendanceResultRaw
                .GroupBy(x => new { x.UserId, x.WorkDate })
                .Select(g => new
                {
                    g.Key.UserId,
                    g.Key.WorkDate,
                    TotalHours = g.Sum(x => CalculateWorkHours(x.HourStart, x.HourEnd, x.LunchBreak))
                })
                .ToList();

            // Counts documents per updating user and calendar day. A document counts as checked
            // when either UserCheckBy1 or UserCheckBy2 is non-empty, so 12 documents of which 4
            // have a checker give TotalDocuments 12 and TotalDocumentCheck 4. Unlike the price
            // settings, this count is not limited to the requested workflow.
            var documentResult = await (
                from d in _context.Documents
                where !(d.FileName != null && (d.FileName.ToLower().Contains("bia") || d.FileName.ToLower().Contains("ctkt") || d.FileName.ToLower().Contains("mltl")))
                where d.UpdatedById > 0 && d.UpdatedAt.Date >= fromDate.Date && d.UpdatedAt.Date <= request.ToDate
                select new
                {
                    d.Id,
                    UserId = d.UpdatedById,
                    CreateAt = d.UpdatedAt.Date,
                    d.UserCheckBy1,
                    d.UserCheckBy2
                })
                .GroupBy(d => new { d.UserId, WorkDate = d.CreateAt })
                .Select(g => new
                {
                    g.Key.UserId,
                    g.Key.WorkDate,
                    TotalDocuments = g.Count(),
                    TotalDocumentCheck = g.Count(x => !string.IsNullOrEmpty(x.UserCheckBy1) || !string.IsNullOrEmpty(x.UserCheckBy2)),
                })
                .AsNoTracking().ToListAsync();

            // The workflow join can repeat a config row once for each WorkflowUser match. That
            // affects the single-config test below.
            var timekeepingConfig = await (
                from uuc in _context.UserUnitPriceItems
                join up in _context.UnitPriceItems on uuc.UnitPriceItemId equals up.Id
                join wu in _context.WorkflowUsers on uuc.UserId equals wu.UserId
                where uuc.MinDocument != null && uuc.MinDocument > 0
                      && uuc.HourStart != null && uuc.HourEnd != null
                      && wu.WorkflowId == request.WorkflowId
                select new
                {
                    // Only settings with a positive MinDocument and both hours set are kept.
                    // Because of this, the MinDocument casts and the HourStart and HourEnd Value
                    // reads below never meet a null.
                    uuc.UserId,
                    uuc.UnitPriceItemId,
                    up.Price,
                    uuc.HourStart,
                    uuc.HourEnd,
                    uuc.LunchBreak,
                    uuc.MinDocument,
                    up.Baseline
                }).AsNoTracking().ToListAsync();

            // A left join from documents to attendance. A day with documents but no attendance
            // gets TotalHours 0, while an attendance day with no documents produces no row.
            // Casting the attendance UserId to long? lets it match the nullable document key.
            var result1 = (
                from doc in documentResult
                join att in attendanceResult on new { UserId = doc.UserId, doc.WorkDate } equals new { UserId = (long?)att.UserId, att.WorkDate } into attGroup
                from att in attGroup.DefaultIfEmpty()
                select new
                {
                    doc.UserId,
                    doc.WorkDate,
                    doc.TotalDocuments,
                    doc.TotalDocumentCheck,
                    TotalHours = att?.TotalHours ?? 0
                }).ToList();

            // This sort fixes the order in which rows are added to Data. The list is sorted again
            // by the same keys before it is returned.
            result1 = result1.OrderBy(x => x.WorkDate).ThenBy(x => x.UserId).ToList();

            // An empty set reports success with the no-data status code.
            if (!result1.Any())
            {
                result.StatusCode = Constants.API_RESULT_CODE_NOT_DATA;
                result.Success = true;
                return result;
            }
            // Each user-day is priced on its own, and nothing carries over from one row to the
            // next.
            foreach (var item in result1)
            {
                // These are all of the user's settings in the workflow. Zero matches and several
                // matches both take the else branch.
                var confing = timekeepingConfig.Where(x => x.UserId == item.UserId).ToList();
                // Exactly one config row for the user means that row's price and minimum document
                // count are used directly.
                if (confing.Count == 1)
                {
                    // WorkDate comes from the current row. The query filter keeps the MinDocument
                    // cast from meeting a null.
                    var temp = confing.Select(d => new
                    {
                        d.UserId,
                        d.UnitPriceItemId,
                        item.WorkDate,
                        d.HourStart,
                        d.HourEnd,
                        d.LunchBreak,
                        MinDocument = (int)d.MinDocument,
                        d.Price,
                    }).First();
                    // AmountMin is MinDocument times Price, rounded to 2 places, so 50 documents
                    // at 1200 give 60000. TotalTimeSheet is the configured window's hours, while
                    // TotalHours is what attendance recorded.
                    result.Data.Add(
                        new AverageProduction
                        {
                            UserId = item.UserId,
                            WorkDate = item.WorkDate,
                            Price = (double)temp.Price,
                            MinDocument = (int)temp.MinDocument,
                            AmountMin = Math.Round((double)(temp.MinDocument * (decimal)temp.Price), 2),
                            TotalHours = Math.Round((double)item.TotalHours, 2),
                            TotalTimeSheet = Math.Round(CalculateWorkHours(temp.HourStart, temp.HourEnd, temp.LunchBreak), 2),
                            TotalDocument = item.TotalDocuments,
                            TotalDocumentCheck = item.TotalDocumentCheck,
                        });
                }
                else
                {
                    // The user's total hours are clamped into the span between the earliest
                    // configured start and the latest configured end, taken across all users'
                    // configs. When timekeepingConfig is empty, the total hours are kept as they are.
                    var hourStart = item.TotalHours < timekeepingConfig.Select(d => d.HourStart!.Value.TotalHours).DefaultIfEmpty(item.TotalHours).Min(x => x)
                        ? timekeepingConfig.Select(d => d.HourStart!.Value.TotalHours).Min()
                        : item.TotalHours;
                    // For example, with configured ends at 11.5 and 17, a day with 18 recorded
                    // hours gets an hourEnd of 17, and a day with 8 hours keeps 8. Recorded hours
                    // are a duration while config hours are times of day, and the code compares
                    // both as plain numbers.
                    var hourEnd = item.TotalHours >= timekeepingConfig.Select(d => d.HourEnd!.Value.TotalHours).DefaultIfEmpty(item.TotalHours).Max()
                        ? timekeepingConfig.Select(d => d.HourEnd!.Value.TotalHours).DefaultIfEmpty(item.TotalHours).Max()
                        : item.TotalHours;
                    // The first config for this user whose hour window contains either clamped
                    // bound is chosen.
                    var config1 = timekeepingConfig
                        .Where(x => x.UserId == item.UserId
                            && ((x.HourStart.Value.TotalHours <= hourStart && x.HourEnd.Value.TotalHours >= hourStart)
                                || (x.HourStart.Value.TotalHours <= hourEnd && x.HourEnd.Value.TotalHours >= hourEnd)))
                        .FirstOrDefault();

                    // When no window of this user contained either bound, the price falls back to
                    // the first Baseline setting of any user, and then to 0.
                    var gia = config1 != null
                        ? (double)config1.Price
                        : (double)(timekeepingConfig.FirstOrDefault(d => d.Baseline == true)?.Price ?? 0);

                    // The minimum document count is taken in this order: the matched config once
                    // its end hour has been reached, then the first config that passes
                    // configFilter, then the baseline config.
                    var minDocument = config1 != null && item.TotalHours >= config1.HourEnd!.Value.TotalHours
                        ? (int)config1.MinDocument!
                        : timekeepingConfig.Count(x => x.UserId == item.UserId && item.TotalHours <= x.HourEnd!.Value.TotalHours && configFilter(item.TotalHours, x)) != 0
                        ? (int)timekeepingConfig.First(x => x.UserId == item.UserId && item.TotalHours <= x.HourEnd!.Value.TotalHours && configFilter(item.TotalHours, x)).MinDocument!
                        : (int)(timekeepingConfig.FirstOrDefault(d => d.Baseline == true)?.MinDocument ?? 0);

                    // Worked example for the minimum: with a config1 window of 07:00–11:30 and 12
                    // recorded hours, config1's MinDocument is used. With 9 hours the configFilter
                    // pass decides instead. AmountMin is minDocument times the chosen price.
                    // TotalTimeSheet is worked out from config1's window, and config1 is absent
                    // when no window matched.
                    result.Data.Add(
                        new AverageProduction
                        {
                            UserId = item.UserId,
                            WorkDate = item.WorkDate,
                            Price = gia == 0 ? 0 : Math.Round(gia, 2),
                            MinDocument = minDocument,
                            AmountMin = Math.Round((double)(minDocument * (decimal)gia), 2),
                            TotalHours = Math.Round((double)item.TotalHours, 2),
                            TotalTimeSheet = Math.Round(CalculateWorkHours(config1?.HourStart, config1?.HourEnd, config1?.LunchBreak), 2),
                            TotalDocument = item.TotalDocuments,
                            TotalDocumentCheck = item.TotalDocumentCheck,
                        });
                }

            }
            // This is a local function that takes a dynamic argument, so its property access is
            // resolved at runtime. It returns true for a morning window ending before 11.5 hours
            // when total hours are at most 11.5, for a window spanning 12.5 once total hours reach
            // 12.5, for an overnight window, or whenever the start is below the total hours.
            bool configFilter(double totalHours, dynamic item)
            {
                // The members are looked up at runtime on the anonymous setting object. Both
                // values are present because the query dropped settings with null hours.
                var hourStart = item.HourStart.Value.TotalHours;
                var hourEnd = item.HourEnd.Value.TotalHours;
                // Morning window: for example, 07:00–11:00 with 10 recorded hours passes here.
                if (hourEnd < 11.5 && totalHours <= 11.5)
                    return true;
                // Window spanning 12.5: for example, 08:00–17:00 with 13 recorded hours passes
                // here.
                if (hourEnd > 12.5 && hourStart < 12.5 && totalHours >= 12.5)
                    return true;
                // An end earlier than the start, such as 22:00–06:00, passes whatever the hours.
                if (hourEnd < hourStart)
                    return true;
                // Last test. For 13:00–17:00 with 14 hours, the first three tests fail and 13 < 14
                // passes. With 12 hours all four tests fail.
                if (hourStart < totalHours)
                    return true;
                return false;
            }
            // The final sort uses the same keys as the input order. StatusCode is not assigned on
            // this success path.
            result.Data = result.Data!.OrderBy(x => x.WorkDate).ThenBy(x => x.UserId).ToList();
            result.Success = true;

            return result;
        }

        /// <summary>
        /// Builds the salary payroll in two passes. The first adds per-document rows priced from
        /// attendance-day rates for users paid per document. The second adds per-day rows, priced
        /// from timekeeping settings, for users of type DocumentFreelance. The PayrollReport totals
        /// sum up these rows. Month and Year, when both are given, rewrite the request's dates.
        /// </summary>
        public async Task<ApiResult<PayrollReport>> GetSalaryPayroll(UserClaims userClaims, GetLaborReport request)
        {
            var result = new ApiResult<PayrollReport> { Data = new PayrollReport() };
            var archiveType = request.ArchiveType;

            // When both Month and Year are positive, they override the FromDate and ToDate on the
            // request and cover the whole month.
            if (request.Month > 0 && request.Year > 0)
            {
                // For example, Month 2 in a leap year gives day 1 through day 29. A Month above 12
                // makes the DateTime constructor throw.
                request.FromDate = new DateTime(request.Year, request.Month, 1);
                request.ToDate = new DateTime(request.Year, request.Month, DateTime.DaysInMonth(request.Year, request.Month));
            }
            // Unlike GetLaborReport, the time part is kept here. Every later use reads .Date, so
            // it does not change the range.
            var defaultDateNow = StaticUtils.DateTimeUtc(DateTime.UtcNow)
                   .AddHours(Constants.TIME_ZONE);

            var fromDate = request?.FromDate.HasValue == true
                ? DateTime.SpecifyKind(request.FromDate.Value.Date, DateTimeKind.Unspecified)
                : new DateTime(defaultDateNow.Year, defaultDateNow.Month, 1);
            // A missing ToDate means now in the configured zone.
            var toDate = request?.ToDate.HasValue == true
                ? DateTime.SpecifyKind(request.ToDate.Value.Date, DateTimeKind.Unspecified)
                : defaultDateNow;
            // This stays an IQueryable until the join below runs it. The half-open range, from
            // fromDate up to but not including the day after toDate, covers the whole last day,
            // including anything stamped at 23:59. A WorkflowId of 0 or less and a null
            // TypeDocument turn their filters off, and only Done documents are kept.
            var filteredDocs = _context.Documents
                .AsNoTracking()
                .Where(d =>
                    !(d.FileName != null && (
                        d.FileName.ToLower().Contains("bia") ||
                        d.FileName.ToLower().Contains("ctkt") ||
                        d.FileName.ToLower().Contains("mltl")
                    )) && d.UpdatedAt >= fromDate.Date && d.UpdatedAt < toDate.Date.AddDays(1) &&
                    ((d.WorkflowId == request.WorkflowId && request.WorkflowId > 0) || request.WorkflowId <= 0) &&
                    ((d.Type == request.TypeDocument && request.TypeDocument != null) || request.TypeDocument == null) &&
                    d.StatusDocument == StatusDocument.Done);

            // Soft-deleted archives are left out, so documents filed in them drop out of the inner
            // join.
            var folders = _context.Archives
                .AsNoTracking()
                .Where(a => !a.IsDeleted);

            // Each row pairs a document with its folder. data is used later both for the
            // per-document rows and for counting files per folder in the per-day pass.
            var data = await (from d in filteredDocs
                              join a in folders on d.FolderId equals a.Id
                              where d.FolderId != null
                              select new
                              {
                                  d,
                                  a
                              }).ToListAsync();
            // Only positive UpdatedById values are collected. The user, price and attendance
            // queries below are limited to these ids.
            var userIds = data.Where(x => x.d.UpdatedById > 0).Select(x => x.d.UpdatedById!.Value).Distinct().ToList();
            var users = await _context.Users.AsNoTracking()
                .Where(x => userIds.Contains(x.Id))
                .ToListAsync();
            // Loads price items per user where neither the link nor the item is deleted and
            // MinDocument is positive. They supply the per-day rates below.
            var education = await (from userUnitPrice in _context.UserUnitPriceItems
                                   join up in _context.UnitPriceItems on userUnitPrice.UnitPriceItemId equals up.Id
                                   where userUnitPrice.IsDeleted == false && up.IsDeleted == false
                                           && userUnitPrice.MinDocument != null && userUnitPrice.MinDocument > 0
                                          && userIds.Contains(userUnitPrice.UserId)
                                   select new
                                   {
                                       userUnitPrice.UserId,
                                       userUnitPrice.UnitPriceItemId,
                                       up.Price,
                                       up.Baseline,
                                   }).AsNoTracking().ToListAsync();
            // Loads attendance for the same users and dates, with both hours set. Unlike
            // GetAverageProduction, these rows are not grouped, so a day with two attendance rows
            // yields two payroll entries.
            var attendanceResultRaw = await (
                from att in _context.Attendances
                where att.WorkDate >= fromDate.Date && att.WorkDate <= toDate.Date && att.HourStart != null && att.HourEnd != null && userIds.Contains(att.UserId)
                select new
                {
                    att.UserId,
                    att.WorkDate,
                    att.HourStart,
                    att.HourEnd,
                    att.LunchBreak
                }).AsNoTracking().ToListAsync();
            // Every PayrollReports row is loaded, and the match on user, Month and Year happens in
            // memory below.
            var payrollReports = await _context.PayrollReports
                .AsNoTracking()
                .ToListAsync();
            // One row is produced per attendance day. Worked hours are end minus start minus the
            // lunch break, with lunch counted in minutes. For example, 07:00 to 16:30 with 60
            // minutes of lunch gives 8.5 hours.
            var payrollList = (
                from day in attendanceResultRaw
                where users.Any(x => x.Id == day.UserId)
                let linh = day.HourEnd!.Value
                           - day.HourStart!.Value
                           - TimeSpan.FromMinutes(day.LunchBreak ?? 0.0)
                let hoursWorked = linh.TotalHours
                let thang = payrollReports.FirstOrDefault(pr =>
                    pr.UserId == day.UserId &&
                    pr.Month == request.Month &&
                    pr.Year == request.Year)

                select new
                {
                    // freelance comes from the report row that matches request.Month and
                    // request.Year, so those values decide it even when the range came from
                    // FromDate and ToDate. For a user with price items, the rate is the first item
                    // whose Baseline lies between the day's start and end hours, or else the first
                    // with no Baseline or a Baseline above hoursWorked. A user with no items takes
                    // the first such item of any user, or 30000. For example, a 07:00–16:30 day
                    // and a Baseline of 12 pick that item, because 7 ≤ 12 ≤ 16.5.
                    Day = day.WorkDate,
                    UserId = day.UserId,
                    hoursWorked = hoursWorked,
                    freelance = thang?.Freelance ?? 0,
                    education = education.Any(x => x.UserId == day.UserId)
                        ? (education.Any(x => x.UserId == day.UserId
                                                        && day.HourStart!.Value.TotalHours <= x.Baseline
                                                        && day.HourEnd!.Value.TotalHours >= x.Baseline)
                                    ? (decimal)education.First(x => x.UserId == day.UserId
                                                        && day.HourStart!.Value.TotalHours <= x.Baseline
                                                        && day.HourEnd!.Value.TotalHours >= x.Baseline).Price!
                                    : (decimal)education.First(x => x.UserId == day.UserId &&
                                            (x.Baseline == null || hoursWorked < x.Baseline)).Price!)
                        : (decimal)(education.FirstOrDefault(x => x.Baseline == null || hoursWorked < x.Baseline)?.Price ?? 30000),

                    hourStart = day.HourStart,
                    hourEnd = day.HourEnd
                }).ToList();



            // This check runs only after the user, price and attendance queries have already
            // executed.
            if (!data.Any())
            {
                result.StatusCode = Constants.API_RESULT_CODE_NOT_DATA;
                result.Success = true;
                return result;
            }
            // Every collected user starts as priced per document, with no documents counted.
            var seftPriceUserList = userIds.Select(uid => new SeftPriceUser
            {
                UserId = uid,
                SelfPrice = false,
                CountDocument = 0
            }).ToList();
            foreach (var c in seftPriceUserList)
            {
                // users holds the entities loaded above, and the type test checks each user's
                // runtime type.
                var user = users.FirstOrDefault(x => x.Id == c.UserId);
                // Users of type DocumentFreelance are marked as self-priced. They skip the
                // per-document pricing and are handled by the loop that follows.
                if (user is DocumentFreelance)
                {
                    c.SelfPrice = true;
                }
            }
            // Both passes share this dictionary. Its keys are (user, FileName) for documents and
            // (user, formatted day) for per-day rows, so the two passes share a counter only when
            // a FileName equals a date string.
            var documentCountBase = new Dictionary<(long? UserId, string ArchiveType), int>();
            // The left join attaches, as a subcheck, any detail row already in result.Data with
            // the same document id, or null when there is none. The first grouping removes
            // duplicate tuples. The second folds them into one entry per document, holding its
            // distinct subchecks sorted by name. ArchiveType carries the FileName, and Folder
            // carries its directory part.
            var e = (from a in data
                     join d in result.Data.LaborReportDetailItems
                     on a.d.Id equals d.Id into gj
                     from subItem in gj.DefaultIfEmpty() // Left Join - Dù không match vẫn lấy item
                     select new
                     {
                         ArchiveType = a.d.FileName,
                         DocumentId = a.d.Id,
                         FolderId = a.d.FolderId,
                         Folder = $"{Path.GetDirectoryName(a.d.FileName)}",
                         a.d.UpdatedById,
                         a.d.TypeCost,
                         UpdateAt = a.d.UpdatedAt,
                         DocumentSubCheckName = subItem?.Document?.Name,
                         DocumentSubCheck = subItem
                     })
                     .GroupBy(x => new
                     {
                         x.FolderId,
                         x.Folder,
                         x.DocumentId,
                         x.ArchiveType,
                         x.UpdatedById,
                         x.TypeCost,
                         x.UpdateAt,
                         x.DocumentSubCheckName,
                         x.DocumentSubCheck,
                     })
                     .Select(g => new
                     {
                         g.Key.DocumentId,
                         g.Key.ArchiveType,
                         g.Key.FolderId,
                         g.Key.Folder,
                         g.Key.UpdatedById,
                         g.Key.UpdateAt,
                         g.Key.DocumentSubCheckName,
                         g.Key.DocumentSubCheck,
                         g.Key.TypeCost,
                     }).GroupBy(x => new
                     {
                         x.DocumentId,
                         x.Folder,
                         x.ArchiveType,
                         x.UpdatedById,
                         x.TypeCost,
                         x.UpdateAt,
                         x.FolderId

                     }).Select(x => new
                     {
                         x.Key.DocumentId,
                         x.Key.ArchiveType,
                         x.Key.Folder,
                         x.Key.UpdatedById,
                         x.Key.TypeCost,
                         x.Key.UpdateAt,
                         x.Key.FolderId,
                         DocSubcheck = x.Select(w => new
                         {
                             w.DocumentSubCheckName,
                             w.DocumentSubCheck
                         }).Distinct().OrderBy(w => w.DocumentSubCheckName).ToList()
                     }).ToList();
            // documentCountBase numbers each user's documents per FileName. The value becomes
            // NumberOrder on the detail row.
            foreach (var item in e)
            {
                var key = (item.UpdatedById, item.ArchiveType);

                if (!documentCountBase.ContainsKey(key))
                    documentCountBase[key] = 0;

                // The counter starts at 0 and goes up before it is read, so the first document for
                // a key gets 1 and the second gets 2.
                documentCountBase[key] ++;
                // A null UpdatedById is treated as user 0.
                long userId = item.UpdatedById ?? 0;
                // Kiểm tra xem UserId đã tồn tại trong danh sách chưa
                if (!seftPriceUserList.Any(x => x.UserId == userId))
                {
                    // Users met only here, such as id 0, were not in userIds. They are added with
                    // CountDocument 0 and with SelfPrice not set.
                    seftPriceUserList.Add(new SeftPriceUser
                    {
                        UserId = userId,
                        CountDocument = 0
                    });
                }
                // The number is taken whether or not a row is written, so a skipped document still
                // uses up a number.
                var numberOrder = documentCountBase[key];
                var user = seftPriceUserList.FirstOrDefault(x => x.UserId == userId);
                // Self-priced users get no per-document row here, and the per-day pass handles
                // their documents.
                if (user != null && !user.SelfPrice)
                {
                    // These are all attendance rows for the user on the document's update date,
                    // and several rows on one day all count.
                    var matchingItems = payrollList
                        .Where(d => d.UserId == userId && d.Day.Date == item.UpdateAt.Date)
                        .ToList();
                    if (!matchingItems.Any())
                    {
                        // A document with no matching attendance day gets no row and is left out
                        // of the totals.
                        continue;
                    }

                    // The price is the sum of the matched days' rates, or 30000 when every one of
                    // them is 0. The freelance amounts are then added. For example, rates of 30000
                    // and 35000 with 5000 freelance give 70000.
                    var addScore = matchingItems.All(d => d.education == 0)
                        ? 30000
                        : matchingItems.Sum(d => d.education);

                    var addFreelance = matchingItems.Sum(d => d.freelance);
                    var totalScore = (double)addScore + (double)addFreelance;

                    // Each row holds the document id, the FileName as ArchiveType, its directory
                    // as Folderlv1 and its bare file name as ArchiveName. Document is a new object
                    // that holds only the updater and the update time.
                    result.Data.LaborReportDetailItems.Add(new LaborReportDetailDto
                    {
                        Id = item.DocumentId,
                        ArchiveType = item.ArchiveType,
                        FolderId = item.FolderId,
                        TypeCost = item.TypeCost,
                        Folderlv1 = item.Folder,
                        Price = totalScore,
                        Document = new Document
                        {
                            UpdatedById = item.UpdatedById,
                            UpdatedAt = item.UpdateAt
                        },
                        ArchiveName = Path.GetFileName(item.ArchiveType),
                        DocumentSubCheck = item.DocSubcheck?.Select(x => x.DocumentSubCheck!).ToList(),
                        NumberOrder = numberOrder,
                    });

                    result.Data.TotalActualAmount += totalScore;
                    result.Data.TotalQty++;
                    // CountDocument grows by one for each row written for that user.
                    user.CountDocument++;
                    // A document without a subcheck still has one entry with a null name from the
                    // left join, so it adds 0 to the verified count. Errors and automatic
                    // retrievals count subchecks by their TypeCost.
                    result.Data.TotalQuantityVerified += item.DocSubcheck?.Count(d => d.DocumentSubCheckName != null) ?? 0;
                    result.Data.TotalErrors += item.DocSubcheck?.Count(d => d.DocumentSubCheck?.TypeCost == TypeCost.ErrorPrice) ?? 0;
                    result.Data.TotalAutomaticRetrieval += item.DocSubcheck?.Count(d => d.DocumentSubCheck?.TypeCost == TypeCost.AutomaticRetrieval) ?? 0;
                }
            }

            // These totals are recomputed from the detail list, which replaces the running sums
            // built up above.
            result.Data.TotalActualAmount = result.Data.LaborReportDetailItems.Sum(x => x.Price);
            result.Data.TotalQty = result.Data.LaborReportDetailItems.Count;
            // Only users marked at the DocumentFreelance check reach the per-day pass.
            var usersWithSelfPrice = seftPriceUserList.Where(x => x.SelfPrice).ToList();
            // This loop body always returns, so it runs at most once, acting as an if statement.
            while (usersWithSelfPrice.Any())
            {
                // Counts documents per self-priced user and update day. This query has no date,
                // workflow or status filter and needs a matching archive, so it can return days
                // outside the report range. Those days join no attendance below and get 0 hours.
                var documents = await (
                    from d in _context.Documents
                    join a in _context.Archives on d.FolderId equals a.Id
                    where
                        !(d.FileName != null && (d.FileName.ToLower().Contains("bia") || d.FileName.ToLower().Contains("ctkt") || d.FileName.ToLower().Contains("mltl")))
                        && usersWithSelfPrice.Select(u => (long?)u.UserId).Contains(d.UpdatedById)
                    let x = new
                    {
                        d.Id,
                        d.UpdatedById,
                        d.UpdatedAt,
                        d.UserCheckBy1,
                        d.UserCheckBy2
                    }
                    group x by new { x.UpdatedById, x.UpdatedAt.Date } into g
                    select new
                    {
                        UpdatedById = g.Key.UpdatedById,
                        WorkDate = g.Key.Date,
                        TotalDocuments = g.Count(),
                        TotalDocumentCheck = g.Count(x => !string.IsNullOrEmpty(x.UserCheckBy1) || !string.IsNullOrEmpty(x.UserCheckBy2))
                    }).AsNoTracking().ToListAsync();
                // Only price items whose name contains "sáng" are kept, and only their ids are
                // used. Because the comparison lowercases only the stored name, case variants of
                // the needle are not matched.
                var unitPriceItemIds = await (
                    from userUnitPrice in _context.UserUnitPriceItems
                    join upi in _context.UnitPriceItems on userUnitPrice.UnitPriceItemId equals upi.Id
                    where !userUnitPrice.IsDeleted
                          && userUnitPrice.MinDocument != null
                          && userUnitPrice.MinDocument > 0
                          && !string.IsNullOrEmpty(upi.Name)
                          && upi.Name.ToLower().Contains("sáng")
                          && userUnitPrice.HourStart != null
                          && userUnitPrice.HourEnd != null
                    select new
                    {
                        upi.Id,
                        userUnitPrice.Quantity,
                        userUnitPrice.MinDocument,
                        upi.Price,
                        userUnitPrice.HourStart,
                        userUnitPrice.HourEnd,
                        userUnitPrice.LunchBreak,
                        userUnitPrice.Note,
                    })
                    .Select(x => x.Id)
                    .AsNoTracking().Distinct().ToListAsync();
                // Loads the settings of every user for the selected item ids, where neither record
                // is deleted. The join below narrows them to each document's user.
                var timekeepingConfig = await (
                    from userUnitPrice in _context.UserUnitPriceItems
                    join up in _context.UnitPriceItems on userUnitPrice.UnitPriceItemId equals up.Id
                    where unitPriceItemIds.Contains(userUnitPrice.UnitPriceItemId) && userUnitPrice.UserId == userUnitPrice.UserId
                          && up.IsDeleted == false  && userUnitPrice.IsDeleted == false 
                    select new
                    {
                        userUnitPrice.UnitPriceItemId,
                        userUnitPrice.UserId,
                        up.Price,
                        up.Baseline,
                        userUnitPrice.HourStart,
                        userUnitPrice.HourEnd,
                        userUnitPrice.LunchBreak,
                        userUnitPrice.MinDocument,
                        userUnitPrice.Note,
                    }).AsNoTracking().ToListAsync();

                // Each document day is joined to every attendance row and every setting of that
                // user, so two attendance rows and two settings give four rows for one day. A day
                // with no attendance keeps 0 hours and a null rate, and its HourEnd defaults to
                // zero.
                var result1 = (
                    from doc in documents
                    join att in payrollList
                        on new { doc.UpdatedById, Date = doc.WorkDate }
                        equals new { UpdatedById = (long?)att.UserId, Date = att.Day }
                        into attGroup
                    from att in attGroup.DefaultIfEmpty()
                    join tk in timekeepingConfig
                        on doc.UpdatedById equals tk.UserId into tkGroup
                    from tk in tkGroup.DefaultIfEmpty()
                    select new
                    {
                        doc.UpdatedById,
                        doc.WorkDate,
                        doc.TotalDocuments,
                        doc.TotalDocumentCheck,
                        TotalHours = att?.hoursWorked ?? 0,
                        Education = att?.education,
                        Price = tk?.Price,
                        TimeConfig = tk,
                        HourStart = att?.hourStart,
                        Baseline = tk?.Note == "LB" ? 1 : 0,
                        HourEnd = (att?.hourEnd ?? new TimeSpan(0, 0, 0)),

                    }).ToList();
                // Days with no timekeeping config for the user are dropped. If none remain, the
                // method returns no-data.
                result1 = result1.Where(x => x.TimeConfig != null).ToList();
                result1 = result1.OrderBy(x => x.WorkDate).ThenBy(x => x.UpdatedById).ToList();
                // This exit keeps the per-document rows and totals already built, but it reports
                // the no-data status code.
                if (!result1.Any())
                {
                    result.StatusCode = Constants.API_RESULT_CODE_NOT_DATA;
                    result.Success = true;
                    return result;
                }
                // Rows are processed with non-"LB" configs first, then by whether hours exceed the
                // config end, then by start hour. Later rows count the detail rows that earlier
                // ones added.
                foreach (var item in result1
                    .OrderBy(x => x.Baseline)
                    .ThenBy(x => x.TotalHours <= (double)(x.TimeConfig != null ? (x.TimeConfig.HourEnd!.Value).TotalHours : 0.0))
                    .ThenBy(x => x.HourStart))
                {
                    // The rate is the attendance rate, falling back to the config price when that
                    // rate is 0. When there is no attendance, it is 30000.
                    var price = item.Education != null
                           ? (double)item.Education == 0 ? (double)item.Price! : (double)item.Education
                           : (double)30000;
                    // Baseline branch. The setting must be flagged Baseline, its window must
                    // contain the attendance start, and its end must be below the day's summed
                    // setting ends plus 0.5. With a single row for the day that sum is the row's
                    // own end plus 0.5, so the last test holds; for example, an end of 11.5 gives
                    // 12.
                    if (item.TimeConfig!.Baseline == true && item.HourStart != null &&
                    item.TimeConfig!.HourStart
                        <= item.HourStart
                        && item.TimeConfig!.HourEnd
                        >= item.HourStart
                        && (item.TimeConfig.HourEnd!.Value.TotalHours < (item.TimeConfig.Baseline == true ? result1.Where(x => x.UpdatedById == item.UpdatedById && x.WorkDate == item.WorkDate)
                        .Sum(d => d.TimeConfig!.HourEnd!.Value.TotalHours) + (double)(0.5)
                            : result1.Where(x => x.UpdatedById == item.UpdatedById && x.WorkDate == item.WorkDate)
                        .Sum(d => d.TotalHours))))
                    {
                        var totalQty = 0;
                        var totalAmount = 0.0;
                        // Overtime for a baseline config is the sum of config end hours for that
                        // day plus 0.5, minus this config's end hour. The loop runs once for each
                        // started hour of it, so 1.2 hours gives 2 passes.
                        var overtimeHours = (item.TimeConfig.Baseline == true ? result1.Where(x => x.UpdatedById == item.UpdatedById
                         && x.WorkDate == item.WorkDate)
                         .Sum(d => d.TimeConfig!.HourEnd!.Value.TotalHours) + (double)(0.5)
                         : result1.Where(x => x.UpdatedById == item.UpdatedById
                        && x.WorkDate == item.WorkDate)
                        .Sum(d => d.TotalHours)) - (double)item.TimeConfig.HourEnd!.Value.TotalHours;
                        // Every pass looks up the same first document, so every pass adds the same
                        // units. For example, 2 passes over a folder of 2500 files add 6 units and
                        // 6 × price.
                        for (var i = 0; i < overtimeHours; i++)
                        {
                            // This lookup runs against the database on every pass and needs a
                            // nonzero Status. Nothing is added when the user has no such document
                            // that day.
                            var document = _context.Documents.FirstOrDefault(x => x.Status != 0 && x.UpdatedById == item.UpdatedById && x.UpdatedAt.Date == item.WorkDate && !(x.FileName != null && (x.FileName.ToLower().Contains("bia") || x.FileName.ToLower().Contains("ctkt") || x.FileName.ToLower().Contains("mltl"))));
                            if (document != null)
                            {
                                // Files are counted from data, which holds the Done documents
                                // within the report range, so documents outside the range do not
                                // add to the folder count.
                                var ieFiles = data
                                .Where(d => d.d.FolderId != null && d.d.FolderId == document.FolderId)
                                .ToList();
                                // Every 1000 files in the first document's folder, or any part of
                                // 1000, counts as one unit. For example, 2500 files give 3 units.
                                totalQty += (int)Math.Ceiling(ieFiles.Count / 1000.0);
                                totalAmount += (int)Math.Ceiling(ieFiles.Count / 1000.0) * price;
                            }
                        }
                        // Counts the rows already in the detail list whose Document has this user
                        // and this day's date. The count is subtracted from the day's documents
                        // and added to TotalQuantityVerified.
                        var countDocumentCkecked = result.Data.LaborReportDetailItems.Count(d => d.Document?.UpdatedById == item.UpdatedById && d.Document!.UpdatedAt.Date == item.WorkDate);
                        // The score is the day's document count, minus the rows already listed for
                        // that user and day, minus the overtime units, all times the rate, plus
                        // the overtime amount. For example, with 40 documents, 5 listed rows, 3
                        // units and a rate of 1000: (40 - 5 - 3) × 1000 + 3000 = 35000.
                        var totalScore = (((double)_context.Documents.Count(x => !(x.FileName != null && (x.FileName.ToLower().Contains("bia") || x.FileName.ToLower().Contains("ctkt") || x.FileName.ToLower().Contains("mltl"))) && x.Status != 0 && x.UpdatedById == item.UpdatedById && x.UpdatedAt.Date == item.WorkDate) - countDocumentCkecked - totalQty) * price) + totalAmount;
                        // The day key is formatted with the same "dd-MM-yyyy" pattern as the row
                        // labels, so repeated rows for one day advance its NumberOrder by the
                        // units added.
                        var countKey = (item.UpdatedById, ArchiveType: item.WorkDate.ToString("dd-MM-yyyy"));
                        // GetValueOrDefault starts a missing day at 0. So a first row that adds 3
                        // units gets NumberOrder 3, and a second row that day that adds 2 gets 5.
                        documentCountBase[countKey] = documentCountBase.GetValueOrDefault(countKey) + totalQty;
                        var numberOrder = documentCountBase[countKey];
                        // Per-day row: ArchiveType is the date plus NumberOrder, Folderlv1 is the
                        // user id plus the date, FolderId is 0, and there is no archive name or
                        // subcheck.
                        result.Data.LaborReportDetailItems.Add(new LaborReportDetailDto
                        {
                            ArchiveType = item.WorkDate.ToString("dd-MM-yyyy") + "-" + numberOrder,
                            Folderlv1 = item.UpdatedById + "-" + item.WorkDate.ToString("dd-MM-yyyy"),
                            FolderId = 0,
                            Price = totalScore,
                            Document = new Document
                            {
                                UpdatedById = item.UpdatedById,
                            },
                            ArchiveName = null,
                            currentDay = item.WorkDate,
                            UserId = (long)item.UpdatedById!,
                            DocumentSubCheck = null,
                            NumberOrder = numberOrder,
                        });
                        // These add to the totals that were recomputed after the per-document
                        // loop, so per-day amounts and units are added on top of them.
                        result.Data.TotalActualAmount += totalScore;
                        result.Data.TotalQty += totalQty;
                        result.Data.TotalQuantityVerified += countDocumentCkecked;
                        continue;
                    }
                    // A non-baseline config whose window contains the start hour adds units only
                    // for that day's rows whose hours exceed its end. Otherwise it follows the
                    // same scoring as above.
                    if (item.TimeConfig!.Baseline == false && item.HourStart != null && item.TimeConfig.HourStart <= item.HourStart
                    && item.TimeConfig.HourEnd >= item.HourStart)
                    {
                        var totalQty = 0;
                        var totalAmount = 0.0;
                        // Each of the day's joined rows whose recorded hours pass this setting's
                        // end adds units, so a day with two such rows counts the folder twice.
                        foreach (var d in result1.Where(x => x.UpdatedById == item.UpdatedById && x.WorkDate == item.WorkDate && x.TotalHours > (double)item.TimeConfig.HourEnd!.Value.TotalHours))
                        {
                            // Unlike the Baseline branch, this lookup has no file-name exclusion.
                            // The first document's folder again sets the unit count.
                            var document = _context.Documents.FirstOrDefault(x => x.Status != 0 && x.UpdatedById == d.UpdatedById && x.UpdatedAt.Date == d.WorkDate);
                            if (document != null)
                            {
                                var ieFiles = data
                                .Where(f => f.d.FolderId != null && f.d.FolderId == document.FolderId)
                                .ToList();
                                totalQty += (int)Math.Ceiling(ieFiles.Count / 1000.0);
                                totalAmount += (int)Math.Ceiling(ieFiles.Count / 1000.0) * price;
                            }
                        }
                        var countDocumentCkecked = result.Data.LaborReportDetailItems.Count(d => d.Document?.UpdatedById == item.UpdatedById && d.Document!.UpdatedAt.Date == item.WorkDate);
                        // Uses the same formula as the Baseline branch: (documents − listed rows −
                        // units) × price + unit amount.
                        var totalScore = (((double)_context.Documents.Count(x => !(x.FileName != null && (x.FileName.ToLower().Contains("bia") || x.FileName.ToLower().Contains("ctkt") || x.FileName.ToLower().Contains("mltl"))) && x.Status != 0 && x.UpdatedById == item.UpdatedById && x.UpdatedAt.Date == item.WorkDate) - countDocumentCkecked - totalQty) * price) + totalAmount;

                        var countKey = (item.UpdatedById, ArchiveType: item.WorkDate.ToString("dd-MM-yyyy"));
                        documentCountBase[countKey] = documentCountBase.GetValueOrDefault(countKey) + totalQty;
                        var numberOrder = documentCountBase[countKey];
                        result.Data.LaborReportDetailItems.Add(new LaborReportDetailDto
                        {
                            ArchiveType = item.WorkDate.ToString("dd-MM-yyyy") + "-" + numberOrder,
                            Folderlv1 = item.UpdatedById + "-" + item.WorkDate.ToString("dd-MM-yyyy"),
                            FolderId = 0,
                            Price = totalScore,
                            Document = new Document
                            {
                                UpdatedById = item.UpdatedById,
                            },
                            ArchiveName = null,
                            currentDay = item.WorkDate,
                            UserId = (long)item.UpdatedById!,
                            DocumentSubCheck = null,
                            NumberOrder = numberOrder,
                        });
                        result.Data.TotalActualAmount += totalScore;
                        result.Data.TotalQty += totalQty;
                        result.Data.TotalQuantityVerified += countDocumentCkecked;
                        continue;
                    }


                }
                // Detail rows are ordered by Folderlv1. Per-document rows use a folder path there,
                // while per-day rows use the user id followed by the date.
                result.Data.LaborReportDetailItems = result.Data.LaborReportDetailItems.OrderBy(d => d.Folderlv1).ToList();
                // A row that fits neither branch adds nothing. Success is set here, and StatusCode
                // is not assigned.
                result.Success = true;
                return result;
            }
            // Reached only when no user is self-priced. This path assigns neither Success nor
            // StatusCode, so the result carries the per-document rows and totals with the
            // ApiResult defaults.
            return result;


        }
    }
}

/*
 * Builds a labor report for the caller's company that shows, for each user and each day of a
 * requested range, how many documents they edited and how many hours they worked, with pay
 * amounts. Documents are joined to archive folders of the requested type, filtered by editor and
 * date, stripped of names containing certain markers, then counted per editor and day. Attendance
 * items are joined to attendance records in range and priced from their unit-price items. They are
 * indexed per user and day under a "userId_yyyy-MM-dd" key. Both sources are then merged over
 * every day of the range for every user found in either one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        /// <summary>
        /// Never throws to the caller. Invalid input yields a 400 meta, success a 200 meta with the
        /// merged rows in data, and any exception a 500 meta.
        /// </summary>
        public async Task<DefaultResponse> GetLaborManagementReport(UserClaims userClaims, GetLaborReport? request)
        {
            DefaultResponse response = new();
            try
            {
                // A null request is rejected before any query runs, because every later step reads
                // its dates and filters.
                if (request == null)
                {
                    response.meta = new Meta(400, "Request cannot be null");
                    return response;
                }

                // Equal start and end dates are allowed and produce a one-day report.
                if (request.StartDate > request.EndDate)
                {
                    response.meta = new Meta(400, "StartDate cannot be greater than EndDate");
                    return response;
                }

                // STEP 1: Lấy danh sách Documents (hồ sơ) trong khoảng thời gian
                var documentsInMonth = _documentRepo.All(true)
                    .Where(d => d.CompanyId == userClaims.companyId)
                    .Join(_archivesRepo.All(true).Where(a => a.CompanyId == userClaims.companyId),
                          d => d.FolderId,
                          a => a.Id,
                          (d, a) => new { d, a })
                    .Where(join => join.a.Type == (request.Type ?? 1))
                    .Select(join => join.d);

                // The query is deferred here. The user and status filters below are added before
                // it runs inside the join in step 2.
                var attendanceItemsQuery = _attendanceItemRepo.All(true)
                    .Where(a => a.CompanyId == userClaims.companyId);

                // Lọc theo UserId nếu có
                if (request.UserId.HasValue)
                {
                    // One optional user filter narrows both sources. Documents are matched on
                    // their editor and attendance items on their owner.
                    documentsInMonth = documentsInMonth.Where(p => p.UpdatedById == request.UserId.Value);
                    attendanceItemsQuery = attendanceItemsQuery.Where(p => p.UserId == request.UserId.Value);
                }

                // Items with status value 99 are left out. The same value is also excluded for
                // attendance records and unit-price items below.
                attendanceItemsQuery = attendanceItemsQuery.Where(p => (int)p.Status != 99);

                // Lọc theo khoảng thời gian
                documentsInMonth = documentsInMonth.Where(p =>
                    p.UpdatedAt.Date >= request.StartDate &&
                    p.UpdatedAt.Date <= request.EndDate);

                // Lấy từng document với UserCheckBy
                var documentsData = await documentsInMonth
                    .ToListAsync();

                // Loại trừ BIA/CTKT/MLTL
                var filteredDocuments = documentsData
                    .Where(d => d.FileName == null ||
                        !(d.FileName.ToLower().Contains("bia") ||
                          d.FileName.ToLower().Contains("ctkt") ||
                          d.FileName.ToLower().Contains("mltl")))
                    .ToList();

                // Keeps only the fields that step 5 needs to count each user's documents on a
                // given day for the per-item details.
                var clean = filteredDocuments.Select(d => new
                {
                    d.Id,
                    d.UpdatedById,
                    d.UpdatedAt,
                    d.UserCheckBy1,
                    d.UserCheckBy2
                }).ToList();
                // Groups in memory by editor and calendar day of the last update. A document
                // counts as fixed when either checker field is non-empty. For example, three
                // documents by user 5 on one day, one with UserCheckBy1 set, give TotalDocuments 3
                // and FixedDocumentCount 1.
                var documentsSummary = filteredDocuments.GroupBy(d => new { d.UpdatedById, WorkDate = d.UpdatedAt.Date })
                    .Select(g => new
                    {
                        UserId = g.Key.UpdatedById,
                        g.Key.WorkDate,
                        TotalDocuments = g.Count(),
                        FixedDocumentCount = g.Count(x => !string.IsNullOrEmpty(x.UserCheckBy1) || !string.IsNullOrEmpty(x.UserCheckBy2))
                    }).ToList();
                // STEP 2: Lấy dữ liệu chấm công từ AttendanceItem
                var validAttendanceIds = _attendanceRepo.All(true)
                    .Where(a => a.CompanyId == userClaims.companyId)
                    .Where(att => (int)att.Status != 99 &&
                                  att.Type == (request.Type ?? 1) &&
                                  att.WorkDate >= request.StartDate &&
                                  att.WorkDate <= request.EndDate)
                    .Select(a => new { a.Id, a.WorkDate });

                // Held as dynamic so both can hold the anonymous rows built below; a failure while
                // loading attendance is reported as an error.
                List<dynamic> attendanceItems = new List<dynamic>();
                // Maps the "userId_yyyy-MM-dd" key to every priced attendance row for that user
                // and day. Step 5 rebuilds the same key to look rows up, so both formats must
                // match.
                Dictionary<string, List<dynamic>> attendanceItemsByDateUser = new Dictionary<string, List<dynamic>>();

                // Any failure inside this block is rethrown, so it ends in the outer catch as a
                // 500 response.
                try
                {
                    // Runs the query. Only items whose attendance record is in the date range, has
                    // the requested type and does not have status 99 are kept, and each takes its
                    // WorkDate from that record.
                    var attendanceRows = attendanceItemsQuery
                        .Join(validAttendanceIds,
                              item => item.AttendanceId,
                              att => att.Id,
                              (item, att) => new
                              {
                                  item.UserId,
                                  att.WorkDate,
                                  item.HourStart,
                                  item.HourEnd,
                                  item.LunchBreak,
                                  item.UnitPriceItemId,
                                  item.Note
                              })
                        .ToList();

                    // Collects distinct price ids so all unit-price items load in one query
                    // instead of one per row.
                    var unitPriceItemIds = attendanceRows
                        .Select(x => x.UnitPriceItemId)
                        .Distinct()
                        .ToList();

                    // Unit-price items with status 99 are not loaded. Rows pointing at them, or at
                    // a missing id, are treated below as having no price.
                    var unitPriceDict = _unitPriceItemRepo.All(true)
                        .Where(upi => unitPriceItemIds.Contains(upi.Id) && (int)upi.Status != 99)
                        .Select(upi => new
                        {
                            upi.Id,
                            upi.Shift,
                            upi.ShiftStart,
                            upi.ShiftEnd,
                            upi.Price,
                            upi.Unit
                        })
                        .ToList();

                    foreach (var item in attendanceRows)
                    {
                        string key = $"{item.UserId}_{item.WorkDate:yyyy-MM-dd}";
                        // Linear search of the loaded list per row. A null result leaves hours
                        // intact but the amount at 0.
                        var unitPriceItem = unitPriceDict.FirstOrDefault(x => x.Id == item.UnitPriceItemId);

                        double workHours = CalculateWorkHours(item.HourStart, item.HourEnd, item.LunchBreak);
                        // The amount is hours times unit price. For example, 8 hours at a price of
                        // 50 gives 400, while a row with no price item gives 0.
                        double amount = unitPriceItem != null ? workHours * unitPriceItem.Price : 0;

                        var dataItem = new
                        {
                            UserId = item.UserId,
                            WorkDate = item.WorkDate,
                            HourStart = item.HourStart,
                            HourEnd = item.HourEnd,
                            LunchBreak = item.LunchBreak,
                            TotalHours = workHours,
                            Shift = unitPriceItem?.Shift ?? "",
                            ShiftStart = unitPriceItem?.ShiftStart,
                            ShiftEnd = unitPriceItem?.ShiftEnd,
                            UnitPrice = unitPriceItem?.Price ?? 0,
                            Unit = unitPriceItem?.Unit ?? "",
                            TotalAmount = amount,
                            Note = item.Note
                        };

                        if (!attendanceItemsByDateUser.ContainsKey(key))
                        {
                            attendanceItemsByDateUser[key] = new List<dynamic>();
                        }
                        attendanceItemsByDateUser[key].Add(dataItem);
                    }

                    // Per user and day, the hours of all rows are summed. Step 5 prefers this
                    // total when it finds a matching entry.
                    attendanceItems = attendanceRows
                        .GroupBy(x => new { x.UserId, x.WorkDate })
                        .Select(g => new
                        {
                            UserId = g.Key.UserId,
                            WorkDate = g.Key.WorkDate,
                            TotalHours = g.Sum(x => CalculateWorkHours(x.HourStart, x.HourEnd, x.LunchBreak))
                        })
                        .ToList<dynamic>();
                }
                catch (Exception ex)
                {
                    // Any failure while loading attendance clears the attendance data and is passed
                    // on so the request reports an error.
                    attendanceItems = new List<dynamic>();
                    attendanceItemsByDateUser = new Dictionary<string, List<dynamic>>();
                    throw;
                }



                // STEP 3: Tạo danh sách ngày trong khoảng thời gian
                List<DateTime> dates = new List<DateTime>();
                // The range is inclusive on both ends, so 1st through 3rd yields three dates, each
                // stepping one day from StartDate.
                for (var date = request.StartDate; date <= request.EndDate; date = date.AddDays(1))
                {
                    dates.Add(date);
                }

                // STEP 4: Tạo danh sách UserIds từ dữ liệu
                List<long> userIds = new List<long>();

                try
                {
                    var documentUserIds = documentsSummary
                        .Where(x => x.UserId.HasValue)
                        .Select(x => x.UserId.Value);

                    // The grouped rows are dynamic, so the user id is cast to long to match the
                    // document ids for the union.
                    var attendanceUserIds = attendanceItems.Select(x => (long)x.UserId);

                    // Users appear if they have either documents or attendance in range. Documents
                    // with no editor were already dropped above.
                    userIds = documentUserIds.Union(attendanceUserIds).Distinct().ToList();
                }
                catch (Exception ex)
                {
                    // Fallback: Lấy từ documents summary
                    userIds = documentsSummary
                        .Where(x => x.UserId.HasValue)
                        .Select(x => x.UserId.Value)
                        .Distinct()
                        .ToList();
                }

                // STEP 5: Tạo dữ liệu đã gộp
                List<dynamic> mergedData = new List<dynamic>();

                // Every user gets an entry for every date in the range. Days with no data show
                // zero counts, zero totals and null times.
                foreach (var userId in userIds)
                {
                    Dictionary<string, dynamic> userDataByDate = new Dictionary<string, dynamic>();

                    foreach (var date in dates)
                    {
                        // Tìm document summary cho ngày này
                        var docSummary = documentsSummary.FirstOrDefault(d =>
                            d.UserId == userId && d.WorkDate.Date == date.Date);

                        // Tìm attendance item đầu tiên cho ngày này từ dữ liệu đã nhóm
                        var attItem = attendanceItems.FirstOrDefault(a =>
                            a.UserId == userId && a.WorkDate == date);

                        // Lấy tất cả attendance items cho user và date
                        string key = $"{userId}_{date:yyyy-MM-dd}";
                        // A day without attendance uses an empty list, so its summed hours and
                        // amount come out as 0.
                        var userDateItems = attendanceItemsByDateUser.ContainsKey(key)
                            ? attendanceItemsByDateUser[key]
                            : new List<dynamic>();

                        double totalHours = userDateItems.Sum(d => (double)d.TotalHours);
                        double totalAmount = userDateItems.Sum(d => (double)d.TotalAmount);

                        // Only the first row of the day supplies the displayed times, shift, price
                        // and unit. Any further rows contribute through the totals, notes and the
                        // detail list.
                        var items = userDateItems.FirstOrDefault();
                        // Each detail row repeats the user's document counts for the whole day,
                        // not counts tied to that attendance item.
                        var userDocumentsForDate = clean.Where(d => d.UpdatedById == userId && d.UpdatedAt.Date == date.Date).ToList();
                        var userItemDetails = userDateItems.Select(d => new
                        {
                            d.HourStart,
                            d.HourEnd,
                            d.LunchBreak,
                            TotalHoursItem = CalculateWorkHours(d.HourStart, d.HourEnd, d.LunchBreak),
                            d.Shift,
                            d.UnitPrice,
                            d.TotalAmount,
                            d.Note,
                            TotalDocuments = userDocumentsForDate.Count,
                            FixedDocumentCount = userDocumentsForDate.Count(x => !string.IsNullOrEmpty(x.UserCheckBy1) || !string.IsNullOrEmpty(x.UserCheckBy2))
                        }).ToList();
                        // Dates are keyed as dd/MM/yyyy. TotalHours uses the grouped total when a
                        // matching entry is found, otherwise the sum of the day's rows. Notes
                        // joins the non-empty notes with "; ".
                        userDataByDate[date.ToString("dd/MM/yyyy")] = new
                        {
                            TotalDocuments = docSummary?.TotalDocuments ?? 0,
                            FixedDocumentCount = docSummary?.FixedDocumentCount ?? 0,
                            TotalHours = attItem != null ? (double)attItem.TotalHours : totalHours,
                            HourStart = items?.HourStart != null ? FormatTimeToHourMinute(items.HourStart) : null,
                            HourEnd = items?.HourEnd != null ? FormatTimeToHourMinute(items.HourEnd) : null,
                            LunchBreak = items?.LunchBreak != null ? FormatTimeToHourMinute(items.LunchBreak) : null,
                            Shift = items?.Shift ?? "",
                            ShiftStart = items?.ShiftStart != null ? FormatTimeToHourMinute(items.ShiftStart) : null,
                            ShiftEnd = items?.ShiftEnd != null ? FormatTimeToHourMinute(items.ShiftEnd) : null,
                            TotalItemHours = totalHours,
                            Notes = string.Join("; ", userDateItems.Select(d => d.Note).Where(n => !string.IsNullOrEmpty(n))),
                            UnitPrice = items?.UnitPrice ?? 0,
                            Unit = items?.Unit ?? "",
                            TotalAmount = totalAmount,
                            userItemDetails = userItemDetails
                        };
                    }

                    // One row per user, holding that user's day-keyed map.
                    mergedData.Add(new
                    {
                        userId = userId,
                        userData = userDataByDate
                    });
                }

                // Data is set only when every step finished. Error paths return a meta with no
                // data.
                response.data = mergedData;
                response.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown from attendance loading, gives the same
                // 500 message and carries no detail from the exception.
                response.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return response;
        }
    }
}

/*
 * Computes each user's average production for the caller's company over a date range: completed
 * documents divided by attendance hours. Documents are kept when their folder is an archive of the
 * same company with the requested type, their status is not 99, OCR succeeded, and they were
 * updated inside the range. They can be narrowed to one user and are then filtered by file name in
 * memory. Per-user document counts are joined with per-user attendance hours, rounded, and
 * optionally cut to a top or bottom five or ten. An empty result from either data source returns a
 * 404 meta, and any exception is logged and returns 500.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {

        public async Task<DefaultResponse> GetAverageProdution(GetAverageProdution request, UserClaims userClaims)
        {
            var response = new DefaultResponse();
            try
            {


                // The join drops documents whose FolderId matches no archive of the company. A
                // null request.Type means archive type 1. Dates are compared on UpdatedAt.Date, so
                // the whole EndDate day counts.
                var archiveDocumentQuery = _documentRepo.All()
                    .Where(d => d.CompanyId == userClaims.companyId)
                    .Join(
                        _archivesRepo.All().Where(a => a.CompanyId == userClaims.companyId),
                        d => d.FolderId,
                        a => a.Id,
                        (d, a) => new { d, a }
                    )
                    .Where(join => join.a.Type == (request.Type ?? 1))
                    .Select(join => join.d)
                    .Where(d =>
                        (int)d.Status != 99
                        && d.OcrStatus == ApiEnums.StatusOcr.SUCCESS
                    )
                    .Where(d => d.UpdatedAt.Date >= request.StartDate && d.UpdatedAt.Date <= request.EndDate);

                if (request.UserId.HasValue)
                {
                    // This matches the user who last updated the document, because productivity is
                    // attributed through UpdatedById.
                    archiveDocumentQuery = archiveDocumentQuery.Where(d => d.UpdatedById == request.UserId.Value);
                }

                // The query runs against the database here, and everything after this works on the
                // loaded list.
                var updatedDocuments = await archiveDocumentQuery.ToListAsync();


                    // The check is case-insensitive because of ToLower, and documents with a null
                    // name are kept. For example, "CTKT_02.pdf" becomes "ctkt_02.pdf", contains
                    // "ctkt", and is excluded.
                    var filteredDocuments = updatedDocuments.Where(d => d.FileName == null ||
                !(d.FileName.ToLower().Contains("bia") ||
                  d.FileName.ToLower().Contains("ctkt") ||
                  d.FileName.ToLower().Contains("mltl"))
            ).AsQueryable();

                // Chỉ tính các document đã cập nhật
                var documentsGroupedByWorkDateAndUser = filteredDocuments
                    .GroupBy(d => new { d.UpdatedById, WorkDate = d.UpdatedAt.Date })
                    .Select(g => new
                    {
                        UserId = g.Key.UpdatedById,
                        WorkDate = g.Key.WorkDate,
                        TotalDocuments = g.Count()
                    })
                    .ToList();


                // The per-day grouping is empty only when no document survived the filters. In
                // that case the method stops before querying attendance.
                if (!documentsGroupedByWorkDateAndUser.Any())
                {
                    response.meta = new Meta(404, "Không có dữ liệu User nhập liệu");
                    return response;
                }

                // B2. Lấy dữ liệu chấm công trong khoảng thời gian
                var attendanceItems = await _attendanceItemRepo.All()
                    .Where(ai => (int)ai.Status != 99 && ai.CompanyId == userClaims.companyId)
                    .Where(ai => request.UserId.HasValue ? ai.UserId == request.UserId.Value : true)
                    .Join(_attendanceRepo.All()
                    .Where(a => (int)a.Status != 99 && a.WorkDate.Date >= request.StartDate && a.WorkDate.Date <= request.EndDate),
                          ai => ai.AttendanceId,
                          a => a.Id,
                          (ai, a) => new
                          {
                              ai.UserId,
                              WorkDate = a.WorkDate,
                              ai.HourStart,
                              ai.HourEnd,
                              ai.LunchBreak
                          })
                    .ToListAsync();

                // Beyond this check, each item contributes HourEnd minus HourStart in hours, minus
                // LunchBreak (0 when null), or 0 if either time is missing. For example, 8:00 to
                // 17:00 with a LunchBreak of 1 gives 8. Hours are summed over the whole range,
                // including days with no documents.
                if (!attendanceItems.Any())
                {
                    response.meta = new Meta(404, "Không có dữ liệu chấm công");
                    return response;
                }

                // B3. Tính tổng giờ công (TotalHours) cho từng người
                var attendanceSummaries = attendanceItems
                    .GroupBy(x => x.UserId)
                    .Select(g => new
                    {
                        UserId = g.Key,
                        TotalHours = g.Sum(x =>
                            x.HourStart.HasValue && x.HourEnd.HasValue
                            ? ((x.HourEnd.Value.TotalHours - x.HourStart.Value.TotalHours) - (x.LunchBreak ?? 0))
                            : 0)
                    })
                    .ToList();

                // B4. Lấy tổng hồ sơ theo UserId
                var docSummaries = documentsGroupedByWorkDateAndUser
                   .GroupBy(d => d.UserId)
                   .Select(g => new
                   {
                       UserId = g.Key,
                       TotalDocuments = g.Sum(x => x.TotalDocuments)
                   })
                   .ToList();




                // B5. Kết hợp hai dữ liệu và tính Average
                var averageAll = docSummaries
                    .Join(attendanceSummaries,
                        doc => doc.UserId,
                        att => att.UserId,
                        (doc, att) => new
                        {
                            doc.UserId,
                            Average = att.TotalHours == 0
                                            ? 0
                                            : Math.Round((double)doc.TotalDocuments / (double)att.TotalHours, 2)
                        })
                    .ToList();



                // The join is inner, so users missing from either summary do not appear. Zero
                // hours yields 0 instead of dividing. For example, 45 documents over 16 hours
                // gives 2.81. "2" and "3" keep the 5 or 10 highest averages, and "4" and "5" keep
                // the 5 or 10 lowest. Any other value returns every user unsorted.
                if (request.OrderType.Equals("2"))
                {
                    averageAll = averageAll.OrderByDescending(x => x.Average).Take(5).ToList();
                }
                else if (request.OrderType.Equals("3"))
                {
                    averageAll = averageAll.OrderByDescending(x => x.Average).Take(10).ToList();
                }
                else if (request.OrderType.Equals("4"))
                {
                    averageAll = averageAll.OrderBy(x => x.Average).Take(5).ToList();
                }
                else if (request.OrderType.Equals("5"))
                {
                    averageAll = averageAll.OrderBy(x => x.Average).Take(10).ToList();
                }
                // Only this path sets data, so the 404 and 500 responses carry no data.
                response.data = averageAll;
                response.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged.
                _logger.LogError($"Lỗi trong GetAverageProdution: {ex.Message}");
                response.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }

            return response;
        }
    }
}

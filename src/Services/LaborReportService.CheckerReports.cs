/*
 * Builds three labor reports from documents, archives and shift records, reading only through
 * _unitOfWork and wrapping each result in a DefaultResponse. GetAverageProduction counts the
 * caller's documents created in a date range. It then matches documents updated in or just after
 * that range against the caller's shift hours, giving per-shift document counts.
 * CheckerDocumentResult and GetUserCheckedReport join documents to their archives and group them
 * by the archive's first or second checker. CheckNumber "1" picks the first checker and any other
 * value the second. Each group counts its documents and how many carry a check-by value.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Helpers;
using ALSAVAN.Ocr.Api.Models.Config;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repository.Extensions;
using ALSAVAN.Ocr.Api.Repository.UnitOfWork;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Configurations.Enums;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Constants;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.ViewModels.Requests;
using ALSAVAN.Shared.Queues.ViewModels.Responses;
using MassTransit;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NPOI.SS.Formula.Functions;
using Serilog;
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Archive = ALSAVAN.Ocr.Api.Entities.Archive;
using Document = ALSAVAN.Ocr.Api.Entities.Document;
namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        /// <summary>
        /// Needs both DateFrom and DateTo to hold values, since they are cast straight to DateTime.
        /// Both the creation counts and the shift matching work on whole calendar dates, not times.
        /// </summary>
        public async Task<DefaultResponse> GetAverageProduction(GetAverageProdution request, UserClaims userClaims)
        {
            var query = from item in _unitOfWork.DocumentRepository.GetAll()
                        select item;
            DateTime dateFrom = (DateTime)request.DateFrom;
            DateTime dateTo = (DateTime)request.DateTo;

            bool hasDays = dateFrom <= dateTo;
            DateTime firstDay = dateFrom.Date;
            // The last day is dateTo's own calendar date. An inverted range collapses to
            // firstDay, and the filters below then match nothing because hasDays is false.
            DateTime lastDay = hasDays ? dateTo.Date : firstDay;
            // Loads every user's documents created in the range. The per-user restriction happens
            // only inside the counts below.
            List<Document> documentss = await query
            .Where(doc => hasDays && doc.CreatedAt.Date >= firstDay && doc.CreatedAt.Date <= lastDay)
            .ToListAsync();
            // Every projected row holds the same three totals, each computed over the whole list,
            // so FirstOrDefault simply takes one of them. Example: 10 documents in range, 4
            // created by the caller, 3 of those scanned, gives TotalDocumentsScaned 3 on every
            // row.
            var documents = (from doc in documentss
                             where hasDays && doc.CreatedAt.Date >= firstDay && doc.CreatedAt.Date <= lastDay
                             select new
                             {
                                 TotalDocumentsScaned = documentss.Count(doc => doc.CreatedById == userClaims.UserId && hasDays && doc.CreatedAt.Date >= firstDay && doc.CreatedAt.Date <= lastDay && doc.IsScaned == true),
                                 TotalDocumentsVerifyProcessed = documentss.Count(doc => doc.CreatedById == userClaims.UserId && hasDays && doc.CreatedAt.Date >= firstDay && doc.CreatedAt.Date <= lastDay && (doc.SubmitForCheck == true)),
                                 TotalDocumentsUploadProcessed = documentss.Count(doc => doc.CreatedById == userClaims.UserId && hasDays && doc.CreatedAt.Date >= firstDay && doc.CreatedAt.Date <= lastDay && (doc.Status == (int)DocumentStatus.COMPLETED)),
                             }).OrderByDescending(doc => doc.TotalDocumentsScaned)
                             .FirstOrDefault(); // In case no documents are found
            // The replacement has the same property names, types and order as the projection, so
            // C# gives it the same anonymous type and the assignment compiles. The response then
            // always carries the three totals, as zeros when the list is empty.
            if (documents == null)
            {
                documents = new
                {
                    TotalDocumentsScaned = 0,
                    TotalDocumentsVerifyProcessed = 0,
                    TotalDocumentsUploadProcessed = 0
                };
            }
            // This pass filters on UpdatedAt rather than CreatedAt, so it picks up documents
            // touched inside the range even when they were created before it, plus the day after
            // it for shifts that run past midnight.
            var queryDocument = _unitOfWork.DocumentRepository.GetAll()
                .Where(doc => hasDays && doc.UpdatedAt.Date >= firstDay && doc.UpdatedAt.Date <= lastDay.AddDays(1));
            List<Document> listDocument = await queryDocument.ToListAsync();
            // Keeps only the fields the shift matching reads, so the later loops don't hold whole
            // entities.
            var userDocuments = listDocument
                .Select(doc => new { doc.Id, doc.UpdatedById, doc.UpdatedAt, doc.UserCheckBy1, doc.UserCheckBy2 })
                .ToList();
            // The rows are filtered on the caller's id, so userIds holds at most that one id.
            // Casting to dynamic binds later member accesses such as WorkDate and HourStart at run
            // time, so a misspelled member fails only when executed.
            List<dynamic> ListWorkdayTimeSheet = (await _unitOfWork.AccAccountantShiftWorkRepository.GetAll().Where(query => query.UserId == userClaims.UserId).ToListAsync()).Cast<dynamic>().ToList();
            var userIds = ListWorkdayTimeSheet.Select(x => (long)x.UserId).Distinct().ToList();
            var finalResults = new List<object>();
            foreach (var userId in userIds)
            {
                // Keeps each distinct shift date of this user inside the range, in ascending
                // order, so the output rows follow the calendar.
                List<DateTime> shiftDates = ListWorkdayTimeSheet
                    .Where(x => (long)x.UserId == userId)
                    .Select(x => ((DateTime)x.WorkDate).Date)
                    .Where(d => hasDays && d >= firstDay && d <= lastDay)
                    .Distinct()
                    .OrderBy(d => d)
                    .ToList();
                foreach (var date in shiftDates)
                {
                    // A rough pre-filter on the shift date and the next day. The exact hour window
                    // is checked per shift below.
                    var userDocumentsForDate = userDocuments
                        .Where(d => d.UpdatedById.HasValue && d.UpdatedById.Value == userId && (d.UpdatedAt.Date == date.Date || d.UpdatedAt.Date == date.Date.AddDays(1)))
                        .ToList();
                    // Each shift row on the date yields one result. With two overlapping shifts on
                    // one day, a document can be counted in both.
                    var shiftResults = ListWorkdayTimeSheet
                        .Where(x => (long)x.UserId == userId && ((DateTime)x.WorkDate).Date == date.Date)
                        .Select(shift =>
                        {
                            // HourStart and HourEnd drive the matching, while ShiftStart and
                            // ShiftEnd are only formatted for display. A value that is not a
                            // TimeSpan becomes null through the `as` cast.
                            var shiftHourStart = shift.HourStart as TimeSpan?;
                            var shiftHourEnd = shift.HourEnd as TimeSpan?;
                            //Lấy tất cả các document có thời gian trong khoảng thời gian của ca làm việc
                            var docsInShift = userDocumentsForDate
                            .Where(doc =>
                            {
                                // A shift without both hours counts no documents, rather than all
                                // of them.
                                if (!shiftHourStart.HasValue || !shiftHourEnd.HasValue)
                                {
                                    return false;
                                }
                                var docTime = doc.UpdatedAt.TimeOfDay;
                                // A start later than the end marks a shift that crosses midnight;
                                // e.g. 22:00 to 06:00 accepts 23:30 on the shift date and 05:00 on
                                // the next day but rejects 12:00. Both bounds are inclusive.
                                if (shiftHourStart.Value > shiftHourEnd.Value)
                                {
                                    return (doc.UpdatedAt.Date == date.Date && docTime >= shiftHourStart.Value) || (doc.UpdatedAt.Date == date.Date.AddDays(1) && docTime <= shiftHourEnd.Value);
                                }
                                // A same-day shift such as 08:00 to 17:00 accepts documents
                                // updated from 08:00 through 17:00 inclusive, on the shift date
                                // only.
                                return doc.UpdatedAt.Date == date.Date && docTime >= shiftHourStart.Value && docTime <= shiftHourEnd.Value;
                            })
                            .ToList();
                            var totalDocsInShift = docsInShift.Count;
                            // A document counts as checked when either checker field is non-empty.
                            // Here an empty string counts as unchecked, unlike the null-only tests
                            // in the other two methods.
                            var docsInShiftWithCheckInfo = docsInShift
                                .Count(doc => !string.IsNullOrEmpty(doc.UserCheckBy1) || !string.IsNullOrEmpty(doc.UserCheckBy2));
                            return new
                            {
                                shift = shift.Shift ?? "",
                                ShiftStart = shift.ShiftStart != null ? FormatTimeToHourMinute(shift.ShiftStart) : null,
                                ShiftEnd = shift.ShiftEnd != null ? FormatTimeToHourMinute(shift.ShiftEnd) : null,
                                TotalHours = shift.TotalHours,
                                UnitPrice = shift.UnitPrice,
                                Unit = shift.Unit,
                                TotalAmount = shift.TotalAmount,
                                Note = shift.Note ?? "",
                                TotalDocInShift = totalDocsInShift,
                                CountDocInShiftHaveUserCheck = docsInShiftWithCheckInfo
                            };
                        })
                        .ToList();
                    finalResults.AddRange(shiftResults);
                }
            }
            // WorkdayTimeSheet is a flat list of shift rows ordered by date. It carries no user
            // id, since only the caller's shifts are read.
            return new DefaultResponse()
            {
                Status = Infrastructure.Constants.ResponseMessage.SUCCESS.GetHashCode(),
                Message = "Lấy dữ liệu thống kê năng suất lao động thành công.",
                Data = new
                {
                    AverageProleration = documents,
                    WorkdayTimeSheet = finalResults,
                }
            };

        }
        /// <summary>
        /// Documents are limited to those the caller created on today's UTC date and not marked
        /// deleted. The optional date window then applies to the archive's CreatedAt, not the
        /// document's.
        /// </summary>
        public async Task<DefaultResponse> CheckerDocumentResult(DocumentCheckedResultRequest request, UserClaims userClaims)
        {
            // The returned Data is an unexecuted IQueryable, so the grouping query runs only when
            // the response is enumerated, after this method returns.
            var currentDate = DateTime.UtcNow;

            // 1. Retrieve user's document IDs in a single query
            var userDocumentIds = await _unitOfWork.DocumentRepository.GetAll()
                .Where(doc => doc.CreatedById == userClaims.UserId &&
                              doc.CreatedAt.Date == currentDate.Date && doc.IsDeleted == false)
                .Select(doc => doc.Id)
                .ToListAsync();

            // 2. Build the base query with joins and projections
            var data = from d in _unitOfWork.DocumentRepository.GetAll()
                       join a in _unitOfWork.ArchiveRepository.GetAll()
                       on d.ArchiveId equals a.Id
                       where userDocumentIds.Contains(d.Id)
                       select new { d, a };

            // 3. Apply date filters if necessary
            if (request.DateStart != null)
            {
                // A request that sets DateStart but leaves DateEnd null gets no upper bound.
                var fromDate = ((DateTime)request.DateStart).Date;
                var toDate = request.DateEnd != null ? ((DateTime)request.DateEnd).Date : DateTime.MaxValue.Date;

                data = data.Where(document =>
                    document.a.CreatedAt.Date >= fromDate.Date && document.a.CreatedAt.Date <= toDate.Date);
            }
            else
            {
                // fromDate keeps the current time of day, while the comparison uses the archive's
                // Date at midnight. An archive dated exactly two years back is therefore excluded
                // unless the current time is midnight.
                var fromDate = currentDate.AddYears(-2);
                data = data.Where(
                     document =>
                         document.a.CreatedAt.Date >= fromDate
                );
            }

            // 4. Group by user and calculate counts
            var groupedData = data.GroupBy(x =>
                                request.CheckNumber.Equals("1") ?
                                x.a.UserCheck1 : x.a.UserCheck2)
                               .Select(g => new
                               {
                                   UserId = g.Key,
                                   Count = g.Count(),
                                   CountIsCheck1 = request.CheckNumber.Equals("1") ? g.Count(x => x.d.UserCheckBy1 != null) : g.Count(x => x.d.UserCheckBy2 != null),
                               });

            // 5. Build the response
            return new DefaultResponse()
            {
                Status = 1,
                Message = "Lấy dữ liệu thành công.",
                Data = groupedData,
            };
        }

        /// <summary>
        /// Unlike CheckerDocumentResult, this method does not restrict documents to the caller. The
        /// date window applies only when both dates are given; otherwise every joined document is
        /// grouped.
        /// </summary>
        public async Task<DefaultResponse> GetUserCheckedReport(CheckedReportDocumentRequest request, UserClaims userClaims)
        {
            var data = from d in _unitOfWork.DocumentRepository.GetAll()
                       join a in _unitOfWork.ArchiveRepository.GetAll()
                       on d.ArchiveId equals a.Id
                       select new { d, a };
            if (request.DateStart != null && request.DateEnd != null)
            {
                data = data.Where(
                   document =>
                       document.a.CreatedAt.Date >= ((DateTime)request.DateStart).Date && document.a.CreatedAt.Date <= ((DateTime)request.DateEnd).Date
                ).OrderByDescending(document => document.a.CreatedAt);
            }

            // AsEnumerable brings the joined rows into memory, so the grouping runs as LINQ to
            // objects and stays deferred until Data is enumerated. In-memory GroupBy keeps keys in
            // order of first appearance, so with the date sort the checker of the newest archive
            // comes first. Archives with no checker assigned fall into one group with a null key.
            var groupedData = from x in data.AsEnumerable()
                              let a = x.a
                              group x by request.CheckNumber.Equals("1")
                                  ? a.UserCheck1
                                  : a.UserCheck2 into g
                              select new
                              {
                                  // Example: a checker's group of 5 documents, 3 of which have
                                  // UserCheckBy1 set when CheckNumber is "1", gives Count 5 and
                                  // CountIsCheck1 3.
                                  UserId = g.Key,
                                  Count = g.Count(),
                                  CountIsCheck1 = request.CheckNumber.Equals("1") ? g.Count(x => x.d.UserCheckBy1 != null)
                                                                                  : g.Count(x => x.d.UserCheckBy2 != null),
                              };
            // Status is the literal 1 here, not the ResponseMessage value used by
            // GetAverageProduction.
            return new DefaultResponse()
            {
                Status = 1,
                Message = "Lấy dữ liệu thành công.",
                Data = groupedData,
            };
        }
    }
}

/*
 * Builds storage and OCR statistics for documents read from _entityRepo. Each method filters the
 * repository query, groups rows in the database and shapes them into a DefaultResponse with a Meta
 * status. The yearly methods produce twelve monthly points, with zero for any month that has no
 * rows. The admin range method returns per-day totals plus an overall sum. Every method catches
 * any exception, logs its message and returns a 500 Meta instead of throwing, so callers must
 * check meta rather than rely on exceptions.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues;
using MassTransit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using Microsoft.Extensions.Options;
using ALSAVAN.Shared.Common.Enums;
using System.Collections.Generic;
using NPOI.XSSF.UserModel;
using NPOI.SS.Formula.Functions;
using System.IO.Compression;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Sums document sizes per month of the given year for the caller's company only, skipping
        /// rows whose status casts to 99, and reports each month in gigabytes. The query runs
        /// synchronously through ToList, so the returned Task is already complete.
        /// </summary>
        public Task<DefaultResponse> GetStorageUsageMonthlyStats(UserClaims userClaims, int year)
        {
            DefaultResponse response = new DefaultResponse();
            try
            {
                var startOfYear = new DateTime(year, 1, 1);
                var endOfYear = new DateTime(year, 12, 31, 23, 59, 59);
                
                // Lấy dữ liệu theo tháng
                var query = _entityRepo.All(true)
                    .Where(d => d.CompanyId == userClaims.companyId && (int)d.Status != 99 && d.CreatedAt >= startOfYear && d.CreatedAt <= endOfYear)
                    .GroupBy(d => new { Year = d.CreatedAt.Year, Month = d.CreatedAt.Month })
                    .Select(g => new
                    {
                        Month = g.Key.Month,
                        SizeBytes = g.Sum(x => x.Size ?? 0)
                    })
                    .ToList();

                // Keys are unique because the filter keeps a single year, so grouping by year and
                // month yields at most one row per month; ToDictionary would throw on a duplicate
                // month.
                var monthlyData = query.ToDictionary(x => x.Month, x => x.SizeBytes);

                var result = new List<object>();
                for (int month = 1; month <= 12; month++)
                {
                    // Months with no documents fall back to 0, so the result always holds twelve
                    // points in month order.
                    var sizeBytes = monthlyData.ContainsKey(month) ? monthlyData[month] : 0;
                    // Chuyển đổi từ bytes sang GB và làm tròn 2 chữ số
                    var sizeGB = Math.Round((double)sizeBytes / (1024 * 1024 * 1024), 2);

                    // D2 pads the month to two digits, so month 3 becomes "03" followed by a slash
                    // and the year. For the value, 1610612736 bytes divided by 1073741824 gives
                    // 1.5 GB.
                    result.Add(new
                    {
                        Label = $"{month:D2}/{year}",
                        Value = sizeGB
                    });
                }

                response.data = result;
                response.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and echoed to the caller; data stays unset
                // on failure.
                _logger.LogError($"Error getting storage usage monthly stats: {ex.Message}");
                response.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Admin view across all companies that totals sizes per day between dateStart and dateEnd.
        /// When null, dateStart defaults to 30 days before now and dateEnd to now, each
        /// independently and in local time.
        /// </summary>
        public async Task<DefaultResponse> GetStorageStatisticsAd(DateTime? dateStart, DateTime? dateEnd)
        {
            DefaultResponse response = new DefaultResponse();
            try
            {
                var startDate = dateStart ?? DateTime.Now.AddDays(-30);
                var endDate = dateEnd ?? DateTime.Now;

                // Size is cast to decimal? before summing, so totals and the later GB division
                // stay in decimal, and null sizes count as 0. Grouping on CreatedAt.Date drops the
                // time of day, so each calendar day is one row, ordered oldest first.
                var query = _entityRepo.All(true)
                    .Where(d => d.Status != EntityStatus.Deleted && d.CreatedAt >= startDate && d.CreatedAt <= endDate)
                    .GroupBy(d => d.CreatedAt.Date)
                    .Select(g => new
                    {
                        Date = g.Key,
                        TotalSize = g.Sum(x => (decimal?)x.Size ?? 0)
                    })
                    .OrderBy(x => x.Date)
                    .ToList();

                // The grand total is summed in memory from the daily rows; an empty range gives 0
                // bytes and 0 GB.
                var totalSize = query.Sum(x => x.TotalSize);
                // Decimal division by 1073741824 keeps fractional gigabytes; rounding to two
                // places happens only when the result is built.
                var totalSizeGB = totalSize / (1024 * 1024 * 1024);

                var result = new
                {
                    TotalSize = totalSize,
                    TotalSizeGB = Math.Round(totalSizeGB, 2),
                    DailyStats = query.Select(x => new
                    {
                        Date = x.Date,
                        Size = x.TotalSize,
                        SizeGB = Math.Round(x.TotalSize / (1024 * 1024 * 1024), 2)
                    }).ToList()
                };

                response.data = result;
                response.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error getting storage statistics AD: {ex.Message}");
                response.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            return response;
        }

        /// <summary>
        /// Counts successfully recognised documents per month across all companies, bucketed by
        /// OcrAt rather than CreatedAt. A document uploaded in one month and recognised in the next
        /// therefore counts in the later month. The HasValue check guards the OcrAt.Value access
        /// used in the grouping.
        /// </summary>
        public Task<DefaultResponse> GetDocumentRecognitionMonthlyStatsAd(int year)
        {
            DefaultResponse response = new DefaultResponse();
            try
            {
                var startOfYear = new DateTime(year, 1, 1);
                var endOfYear = new DateTime(year, 12, 31, 23, 59, 59);
                
                // Lấy số lượng tài liệu được nhận dạng theo tháng
                // Đếm số tài liệu có OcrStatus = Success và OcrAt trong khoảng thời gian của tháng
                var query = _entityRepo.All(true)
                    .Where(d => (int)d.Status != 99 
                        && d.OcrStatus == StatusOcr.Success 
                        && d.OcrAt.HasValue
                        && d.OcrAt >= startOfYear 
                        && d.OcrAt <= endOfYear)
                    .GroupBy(d => new { Year = d.OcrAt.Value.Year, Month = d.OcrAt.Value.Month })
                    .Select(g => new
                    {
                        Month = g.Key.Month,
                        Count = g.Count()
                    })
                    .ToList();

                var monthlyData = query.ToDictionary(x => x.Month, x => x.Count);

                var result = new List<object>();
                for (int month = 1; month <= 12; month++)
                {
                    // Missing months report a count of 0, keeping twelve entries in month order.
                    var count = monthlyData.ContainsKey(month) ? monthlyData[month] : 0;

                    result.Add(new
                    {
                        Label = $"{month:D2}/{year}",
                        Value = count
                    });
                }

                response.data = result;
                response.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error getting document recognition monthly stats: {ex.Message}");
                response.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Thống kê dung lượng sử dụng theo tháng
        /// </summary>
        public Task<DefaultResponse> GetStorageUsageMonthlyStatsAd(int year)
        {
            // Performs the same monthly storage computation as GetStorageUsageMonthlyStats but
            // without the company filter, so the totals cover every company.
            DefaultResponse response = new DefaultResponse();
            try
            {
                var startOfYear = new DateTime(year, 1, 1);
                var endOfYear = new DateTime(year, 12, 31, 23, 59, 59);
                
                // Lấy dữ liệu theo tháng
                var query = _entityRepo.All(true)
                    .Where(d => (int)d.Status != 99 && d.CreatedAt >= startOfYear && d.CreatedAt <= endOfYear)
                    .GroupBy(d => new { Year = d.CreatedAt.Year, Month = d.CreatedAt.Month })
                    .Select(g => new
                    {
                        Month = g.Key.Month,
                        SizeBytes = g.Sum(x => x.Size ?? 0)
                    })
                    .ToList();

                var monthlyData = query.ToDictionary(x => x.Month, x => x.SizeBytes);

                var result = new List<object>();
                for (int month = 1; month <= 12; month++)
                {
                    // Sizes are summed as stored and only converted to double for the GB division,
                    // so a month of 536870912 bytes reports 0.5.
                    var sizeBytes = monthlyData.ContainsKey(month) ? monthlyData[month] : 0;
                    // Chuyển đổi từ bytes sang GB và làm tròn 2 chữ số
                    var sizeGB = Math.Round((double)sizeBytes / (1024 * 1024 * 1024), 2);

                    result.Add(new
                    {
                        Label = $"{month:D2}/{year}",
                        Value = sizeGB
                    });
                }

                response.data = result;
                response.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error getting storage usage monthly stats: {ex.Message}");
                response.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }
            // A failure still returns a completed Task carrying a 500 Meta, never a faulted one.
            return Task.FromResult(response);
        }
    }
}

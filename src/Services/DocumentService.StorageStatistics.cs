using System.IO.Compression;
using System.Linq.Expressions;
using ALSAVAN.Ocr.Api.Data;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Helpers;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using MassTransit;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    #region Statistics API

    /// <summary>
    /// Lấy tổng dung lượng lưu trữ hiện tại (chỉ số, đã làm tròn 2 chữ số sau dấu phẩy)
    /// </summary>
    public async Task<DefaultResponse> GetStorageStatistics(UserClaims userClaims)
    {
        var responseApi = new DefaultResponse();

        try
        {
            // All(true) is used as a read-only source here. A document with no Size adds zero, and
            // an empty set sums to 0, which reports 0 GB.
            var totalBytes = await _entityRepo.All(true)
                .Where(d => d.CompanyId == userClaims.companyId && (int)d.Status != (int)ApiEnums.EntityStatus.Deleted)
                .SumAsync(d => d.Size ?? 0m);

            // Trả về giá trị chỉ số, làm tròn 2 chữ số sau dấu phẩy
            var storageInGb = Math.Round((double)totalBytes / 1073741824d, 2);

            responseApi.data = new { size = storageInGb };
            responseApi.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error getting storage statistics: " + ex.Message);
            responseApi.meta = new Meta(StatusCodes.Status500InternalServerError, "Có lỗi xảy ra: " + ex.Message);
        }

        // This runs after the try/catch, so failed calls are logged with their error code too.
        LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Lấy thống kê dung lượng lưu trữ", ApiEnums.Action.View, responseApi.meta.error_code);

        return responseApi;
    }

    /// <summary>
    /// Lấy tổng dung lượng lưu trữ theo khoảng ngày (chỉ số, đã làm tròn 2 chữ số sau dấu phẩy)
    /// </summary>
    public async Task<DefaultResponse> GetStorageStatisticsByDateRange(DateTime? dateStart, DateTime? dateEnd, UserClaims userClaims)
    {
        var responseApi = new DefaultResponse();

        try
        {
            var query = _entityRepo.All(true).Where(d => (int)d.Status != (int)ApiEnums.EntityStatus.Deleted);

            // Either bound may be missing; with neither, every non-deleted document is summed.
            if (dateStart.HasValue)
            {
                // dateStart is compared with its time of day intact, so a start time past midnight
                // leaves out earlier documents that day.
                query = query.Where(d => d.CreatedAt >= dateStart.Value);
            }

            if (dateEnd.HasValue)
            {
                // Only the date part of dateEnd is kept, and one tick short of the next midnight
                // is added, so the whole end day is included whatever time was passed in.
                var endDate = dateEnd.Value.Date.AddDays(1).AddTicks(-1);
                query = query.Where(d => d.CreatedAt <= endDate);
            }

            var totalBytes = await query.SumAsync(d => d.Size ?? 0m);

            // Trả về giá trị chỉ số, làm tròn 2 chữ số sau dấu phẩy
            var storageInGb = Math.Round((double)totalBytes / 1073741824d, 2);

            // The original bounds are echoed, not the widened end-of-day value.
            responseApi.data = new { size = storageInGb, dateStart, dateEnd };
            responseApi.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error getting storage statistics: " + ex.Message);
            responseApi.meta = new Meta(StatusCodes.Status500InternalServerError, "Có lỗi xảy ra: " + ex.Message);
        }

        return responseApi;
    }

    #endregion
}

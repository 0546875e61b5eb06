/*
 * Declares asynchronous operations for int-keyed daily work reports: paged listing, lookup, saving
 * from a DailyWorkReportDto, and deletion.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IDailyWorkReportService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims userClaims, int id);
        Task<DefaultResponse> SaveData(UserClaims userClaims, DailyWorkReportDto data);
        Task<DefaultResponse> DeleteData(UserClaims userClaims, int id);
        /// <summary>
        /// Unlike the other members, ExportExcel returns a list of byte arrays instead of a
        /// DefaultResponse.
        /// </summary>
        Task<List<byte[]>> ExportExcel(UserClaims userClaims, DailyWorkReportExcelRequest request);
    }
}

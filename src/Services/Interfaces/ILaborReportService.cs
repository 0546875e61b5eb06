/*
 * Declares labor report queries: a paged listing filtered by optional user and archive type, and
 * an Excel export. Four more queries take request objects, each placed before the UserClaims.
 */
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Ocr.Api.Models.Data;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface ILaborReportService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPaginationWithDate paging, int? userId, int? archiveType = null);
        /// <summary>
        /// The date range comes in as strings, not DateTime, and the result is a MemoryStream.
        /// userId and archiveType default to null.
        /// </summary>
        Task<MemoryStream> ExportExcel(UserClaims userClaims, string dateStart, string dateEnd, int? userId = null, int? archiveType = null);
        Task<DefaultResponse> GetCheckedReportDocument(CheckedReportDocumentRequest checkReportDocumentRequest, UserClaims userClaims);
        Task<DefaultResponse> GetDocumentCheckedResult(DocumentCheckedResultRequest documentCheckedResultRequest, UserClaims userClaims);
        Task<DefaultResponse> GetAverageProdution(GetAverageProdution getAverageProdutionRequest, UserClaims userClaims);
        Task<DefaultResponse> GetLaborReport(GetLaborReport getLaborReportRequest, UserClaims userClaims);
    }
}

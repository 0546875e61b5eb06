/*
 * Declares the async contract for sample config documents. Paged listing and saving are split by
 * TypeDocument, and lookup and deletion use an int id. History entries are addressed by Guid for
 * viewing and reverting.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface ISampleConfigDocumentService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging, TypeDocument type);
        Task<DefaultResponse> GetById(UserClaims userClaims, int id);
        Task<DefaultResponse> SaveData(UserClaims userClaims, SampleConfigDocumentRequest entity, TypeDocument type);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
        /// <summary>
        /// Takes the document's int id and, unlike the members around it, no user claims.
        /// </summary>
        Task<DefaultResponse> GetHistory(int id);
        Task<DefaultResponse> Revert(UserClaims userClaims, Guid Id);
        Task<DefaultResponse> GetByHistoryId(UserClaims userClaims, Guid Id);
        Task<DefaultResponse> DeleteRange(UserClaims userClaims, List<SampleConfigDocument> sampleConfigDocuments);
    }
}

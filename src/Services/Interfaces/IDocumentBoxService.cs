/*
 * Declares operations for Guid-keyed DocumentBox records: paged listing, lookup, saving and
 * deletion. It can also generate a Markdown table from a list of storage unit ids.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IDocumentBoxService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims userClaims, Guid id);
        Task<DefaultResponse> SaveData(UserClaims userClaims, DocumentBox entity);
        Task<DefaultResponse> DeleteData(UserClaims user, Guid id);
        Task<DefaultResponse> GenerateMarkdownTable(UserClaims userClaims, List<Guid> storageUnitIds);
        /// <summary>
        /// PrintDocumentBox takes a list of DocumentBoxRequest and returns raw bytes instead of a
        /// DefaultResponse.
        /// </summary>
        Task<byte[]> PrintDocumentBox(UserClaims userClaims, List<DocumentBoxRequest> request);
    }
}

/*
 * Declares asynchronous operations for Guid-keyed EndDocument records: paged listing, lookup,
 * GetAll, create, update by id, and single or bulk delete. Each takes UserClaims and returns a
 * DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IEndDocumentService
    {
        Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims user, Guid id);
        Task<DefaultResponse> GetAll(UserClaims user);
        Task<DefaultResponse> SaveData(UserClaims user, EndDocument entity);
        Task<DefaultResponse> SaveDataById(UserClaims user, Guid id, EndDocument entity);
        Task<DefaultResponse> DeleteData(UserClaims user, Guid id);
        Task<DefaultResponse> DeleteMultiData(UserClaims user, List<Guid> ids);
    }
}

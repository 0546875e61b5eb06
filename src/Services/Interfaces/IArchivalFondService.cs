/*
 * Declares the asynchronous ArchivalFond operations: paged listing, lookup by int id, create,
 * update by id, and single or bulk delete. Each takes the caller's UserClaims and returns a
 * DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IArchivalFondService
    {
        Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims user, int id);
        Task<DefaultResponse> SaveData (UserClaims user, ArchivalFond entity);
        Task<DefaultResponse> SaveDataById(UserClaims user, int id, ArchivalFond entity);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
        Task<DefaultResponse> DeleteMultiData (UserClaims user, List<int> ids);
    }
}

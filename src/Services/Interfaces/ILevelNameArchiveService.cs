/*
 * Declares paged listing, saving and Guid-keyed deletion for LevelNameArchive records. Each takes
 * UserClaims and returns a DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface ILevelNameArchiveService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> SaveData(UserClaims userClaims, LevelNameArchive entity);
        Task<DefaultResponse> DeleteData(UserClaims user, Guid id);
    }
}

/*
 * Declares paged listing, int-keyed lookup and deletion, and saving from a
 * PhysicalWarehouseRequest. Each takes UserClaims and returns a DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IPhysicalWarehouseService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims userClaims, int id);
        Task<DefaultResponse> SaveData(UserClaims userClaims, PhysicalWarehouseRequest entity);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
    }
}

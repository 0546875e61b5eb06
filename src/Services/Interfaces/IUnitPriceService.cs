/*
 * Declares the async contract for unit prices keyed by int: paged listing, saving from a
 * UnitPriceRequest, single and multiple delete, and lookup of a unit price item by date and a byte
 * type.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IUnitPriceService
    {   
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims userClaims, int id);
        Task<DefaultResponse> GetUnitPriceItemByDate(UserClaims userClaims, DateTime date, byte type);
        Task<DefaultResponse> SaveData(UserClaims userClaims, UnitPriceRequest entity);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
        Task<DefaultResponse> DeleteMultiData(UserClaims user, List<int> ids);

    }
}

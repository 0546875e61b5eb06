/*
 * Declares asynchronous operations for Guid-keyed attendance records: paged listing, lookup,
 * saving from an AttendanceRequest, and single or bulk delete. Each takes UserClaims and returns a
 * DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IAttendanceService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims userClaims, Guid id);
        Task<DefaultResponse> SaveData(UserClaims userClaims, AttendanceRequest entity);
        Task<DefaultResponse> DeleteData(UserClaims user, Guid id);
        Task<DefaultResponse> DeleteMultiData(UserClaims user, List<Guid> ids);
    }
}

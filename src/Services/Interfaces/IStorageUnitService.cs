/*
 * Declares the async contract for storage units, which are keyed by Guid. Besides paged listing,
 * saving and deleting, several members take a list of unit ids and return raw file bytes for
 * printing or export. GenerateMarkdownTable works from an int archive id instead.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IStorageUnitService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging);
        Task<DefaultResponse> GetById(UserClaims userClaims, Guid id);
        Task<DefaultResponse> SaveData(UserClaims userClaims, StorageUnit entity);
        Task<DefaultResponse> DeleteData(UserClaims user, Guid id);
        Task<byte[]> PrintStorageUnitNameAsync(UserClaims userClaims, List<Guid> storageUnitIds);
        Task<byte[]> PrintArchiveNameAsync(UserClaims userClaims, List<Guid> storageUnitIds);
        Task<byte[]> PrintArchivalFondNameTermAsync(UserClaims userClaims, List<Guid> storageUnitIds);
        Task<DefaultResponse> GenerateMarkdownTable(UserClaims userClaims, int archiveId);
        Task<byte[]> ExportMLHS(UserClaims userClaims, List<Guid> storageUnitIds);
        /// <summary>
        /// Works from a single uploaded file and receives no user claims.
        /// </summary>
        Task<DefaultResponse> ProcessHoSoVietTay(IFormFile uploadFile);
    }
}

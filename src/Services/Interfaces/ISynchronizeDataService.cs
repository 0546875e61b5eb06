/*
 * Declares a two-step contract: fetch data for the caller, then synchronize one folder chosen by
 * its int id.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface ISynchronizeDataService
    {
        Task<DefaultResponse> GetData(UserClaims userClaims);
        Task<DefaultResponse> SynchronizeData(UserClaims userClaims, int FolderId);
    }
}

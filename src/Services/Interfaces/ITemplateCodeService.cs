/*
 * Declares the async contract for template codes, keyed by int, including a lookup of active codes
 * by a function type string.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface ITemplateCodeService
    {
        Task<DefaultResponse> GetByPage(FilteredPagination paging);
        Task<DefaultResponse> GetAll();
        Task<DefaultResponse> GetById(int id);
        Task<DefaultResponse> GetActiveData(string functionType);
        /// <summary>
        /// UserClaims and TemplateCode are fully qualified because their namespaces are not
        /// imported above. Only this member and DeleteById receive claims.
        /// </summary>
        Task<DefaultResponse> SaveData(Shared.Common.ViewModels.Dto.UserClaims userClaims, Ocr.Api.Entities.TemplateCode templateCode);
        Task<DefaultResponse> SaveDataById(int id, Ocr.Api.Entities.TemplateCode templateCode);
        Task<DefaultResponse> DeleteById(Shared.Common.ViewModels.Dto.UserClaims userClaims, int id);
        Task<DefaultResponse> DeleteMutilData(List<int> ids);
    }
}

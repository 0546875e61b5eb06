/*
 * Declares CRUD operations for int-keyed DocumentForm records, including GetAll and bulk delete.
 * No member here takes UserClaims.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IDocumentFormService
    {
        Task<DefaultResponse> GetByPage(FilteredPagination paging);
        Task<DefaultResponse> GetById(int id);
        Task<DefaultResponse> GetAll();
        Task<DefaultResponse> SaveData(DocumentForm entity);
        Task<DefaultResponse> SaveDataById(int id, DocumentForm entity);
        Task<DefaultResponse> DeleteData(int id);
        Task<DefaultResponse> DeleteMultiData(List<int> ids);
    }
}

/*
 * Declares the async contract for template forms, addressed either by their own int id or by the
 * int id of a document form. Beyond create, read, update and delete, it covers uploading and
 * downloading a template file and storing rich-edit content. It also generates a document by
 * filling a placeholder dictionary, optionally with before and after image names.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface ITemplateFormService
    {
        Task<DefaultResponse> GetById(UserClaims userClaims, int id);
        Task<DefaultResponse> GetAll(UserClaims userClaims);
        Task<DefaultResponse> SaveData(UserClaims userClaims, TemplateForm entity);
        Task<DefaultResponse> SaveDataById(UserClaims userClaims, int id, TemplateForm entity);
        Task<DefaultResponse> DeleteData(UserClaims userClaims, int id);
        Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<int> ids);
        Task<DefaultResponse> GetByDocumentFormIdv2(UserClaims userClaims, int documentFormId);
        Task<DefaultResponse> GetByDocumentFormId(UserClaims userClaims, int documentFormId);
        Task<DefaultResponse> UploadTemplateFile(UserClaims userClaims, IFormFile file, int documentFormId);
        Task<DefaultResponse> DownloadTemplateFile(UserClaims userClaims, int documentFormId);
        Task<DefaultResponse> DownloadTemplateFileByDocumentFormId(UserClaims userClaims, int documentFormId);
        Task<DefaultResponse> UpdateRichEditContent(UserClaims userClaims, int id, string richEditContent);
        /// <summary>
        /// Both image names default to null, so callers may pass only the placeholders.
        /// </summary>
        Task<DefaultResponse> GenerateDocFromTemplate(UserClaims userClaims, int templateFormId, Dictionary<string, string> placeholders, string beforeImageName = null, string afterImageName = null);
        /// <summary>
        /// Takes a document form id instead of a template form id, requires both image names and
        /// receives no user claims.
        /// </summary>
        Task<DefaultResponse> GenerateDocFromLocalTemplate(Dictionary<string, string> placeholders, int documentFormId, string beforeImageName, string afterImageName);
    }
}

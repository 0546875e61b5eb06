/*
 * Declares uploads of a collection of form files in three kinds, images, JSON and templates, each
 * returning a DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.AspNetCore.Http;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IUploadService
    {
        Task<DefaultResponse> UploadImage(IFormFileCollection formFiles);
        Task<DefaultResponse> UploadJson(IFormFileCollection formFiles);     
        Task<DefaultResponse> UploadTemplate(IFormFileCollection formFiles);
    }
}

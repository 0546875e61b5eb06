/*
 * Declares the asynchronous contract for Archive folders: paged and single reads, saving,
 * deletion, permission and password checks, parent and child folder updates, S3 synchronization,
 * and file or folder uploads. Every member takes the caller's UserClaims. All but one return a
 * DefaultResponse, and several take a byte type to pick which kind of archive they act on.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IArchiveService
    {
        Task<DefaultResponse> GetByPage (UserClaims userClaims, FilteredPagination paging, byte type);
        Task<DefaultResponse> GetById (UserClaims userClaims, int id);
        Task<DefaultResponse> DeleteMultilData (UserClaims userClaims, List<int> ids);
        Task<DefaultResponse> CheckPermistion (UserClaims userClaims, int id);
        Task<DefaultResponse> UpdateChildrenFolders (UserClaims userClaims, ArchiveRespone folder);
        Task<DefaultResponse> UpdateParentFolders(UserClaims userClaims, ArchiveRespone folder);
        /// <summary>
        /// This overload of UpdateParentFolders takes an Archive entity instead of an
        /// ArchiveRespone, with the claims second. It returns a plain Task, so callers get only
        /// completion or an exception and no DefaultResponse.
        /// </summary>
        Task UpdateParentFolders (Archive archive, UserClaims userClaims);
        Task<DefaultResponse> LoadParent (UserClaims userClaims, byte type);
        Task<DefaultResponse> LoadSub (UserClaims userClaims, int ParentId);
        Task<DefaultResponse> SaveData(UserClaims userClaims, ArchiveRequest entity, byte type);
        Task<DefaultResponse> SaveDataCheck(UserClaims userClaims, ArchiveCheck entity);
        Task<DefaultResponse> SaveDataCheckArc(UserClaims userClaims, ArchiveCheck entity);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
        Task<DefaultResponse> DropDown(UserClaims userClaims);
        Task<DefaultResponse> SynchronizeDataFromS3(UserClaims userClaims, byte type);
        Task<DefaultResponse> SetPassWord(UserClaims userClaims, SetPassWordArchiveRequest request);
        Task<DefaultResponse> UploadFile(UserClaims userClaims, int id, IFormFileCollection formFiles);
        /// <summary>
        /// UploadFolderToArchive targets an existing rootId, while UploadFolder takes a byte type
        /// instead. Both pair the uploaded files with a list of string keys.
        /// </summary>
        Task<DefaultResponse> UploadFolderToArchive(UserClaims userClaims, int rootId, IFormFileCollection formFiles, List<string> keys);
        Task<DefaultResponse> UploadFolder(UserClaims userClaims, IFormFileCollection formFiles, List<string> keys, byte type);
        Task<DefaultResponse> UpdateNumberFile(UserClaims userClaims, int id);
        Task<DefaultResponse> SetFolderPassword(UserClaims userClaims, FolderPasswordDto data);
        Task<DefaultResponse> CheckFolderPassword(UserClaims userClaims, CheckFolderPasswordDto data);
        Task<DefaultResponse> RemoveUserPermission(UserClaims userClaims, RemoveUserPermissionRequest request);
    }
}

/*
 * Declares the backup contract: paged, full and by-id reads, saving, and single or bulk deletion
 * of int-keyed Backup records. It also has a Backup run, ClearMinio and ClearPostgresSelective,
 * each driven by its own model.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.Services;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IBackupService
    {
        Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging);
        Task<DefaultResponse> GetAll(UserClaims user);
        Task<DefaultResponse> SaveData(UserClaims user, Backup entity);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
        Task<DefaultResponse> DeleteMultiData (UserClaims userClaims, List<int> ids);
        Task<DefaultResponse> Backup(UserClaims user, BackupModel model);
        Task<DefaultResponse> ClearMinio(UserClaims user, ClearMinioModel model);
        Task<DefaultResponse> ClearPostgresSelective(UserClaims user, ClearPostgresSelectiveModel model);
        /// <summary>
        /// HandleApiBackUp is the only member that takes no UserClaims. It receives a
        /// ResponseApiBackUp alone.
        /// </summary>
        Task<DefaultResponse> HandleApiBackUp(ResponseApiBackUp model);
        Task<DefaultResponse> GetById(UserClaims userClaims, int id);
    }
}

/*
 * Keeps Backup records per company and relays backup and clear requests to an outside HTTP
 * service. The read, save and delete methods limit records to the caller's company unless the
 * caller's roleLevel is 1. Deletes are soft: they set Status to DELETED. Backup, ClearMinio and
 * ClearPostgresSelective fill in company_id and webhook_url, send the model through UtilsService,
 * and on a non-success HTTP reply mark the matching record's BackupStatus or ClearStatus as
 * "failed". HandleApiBackUp takes the later callback, stores the reported status, and notifies the
 * record's creator through the producer. Repository changes are persisted only when the unit of
 * work's CommitChangesAsync runs.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.DtoQueues;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Web;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Services;
using ALSAVAN.Shared.Common.Constants;

namespace ALSAVAN.Ocr.Api.Services
{
    /// <summary>
    /// Each method returns a DefaultResponse whose Meta carries an HTTP-style code and message.
    /// Errors caught inside a method's try block become a 500 or Error response instead of
    /// propagating to the caller.
    /// </summary>
    public class BackupService : IBackupService
    {
        private readonly IBackupRepository _repository;
        /// <summary>
        /// Updates and inserts staged through _repository reach the database only when this unit of
        /// work's CommitChangesAsync runs, so each write path calls it after staging.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILogger<BackupService> _logger;
        private readonly IOcrProducer _ocrProducer;
        /// <summary>
        /// Supplies the webhook URL under AppSettings:UrlWebhookBackupClear and is also passed
        /// whole to UtilsService for the outgoing requests.
        /// </summary>
        private readonly IConfiguration _configuration;

        public BackupService(IBackupRepository repository, IUnitOfWork unitOfWork, ILogger<BackupService> logger, IOcrProducer ocrProducer, IConfiguration configuration)
        {
            _repository = repository;
            _unitOfWork = unitOfWork;
            _logger = logger;
            _ocrProducer = ocrProducer;
            _configuration = configuration;
        }

        /// <summary>
        /// Builds a filtered, sorted and optionally paged result from Dynamic LINQ strings that the
        /// caller supplies in paging. metadata gets the total match count, and data gets either
        /// entities or a projection.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination? paging)
        {
            var def = new DefaultResponse();
            try
            {
                // A missing paging object is rejected with 400 before any query runs.
                if (paging == null)
                {
                    def.meta = new Meta(400, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.BAD_REQUEST_MESSAGE);
                    return def;
                }

                // 200 is set up front, and the catch below overwrites it if a later step throws.
                def.meta = new Meta(200, "Thành công!");

                // For roleLevel 1 the ternary reduces to true, so every company's rows pass. For
                // any other level, only rows whose CompanyId equals the caller's companyId remain.
                var data = _repository.All(true)
                    .Where(p => (user.roleLevel == 1 ? user.roleLevel == 1 : p.CompanyId == user.companyId));

                if (paging.query != null)
                {
                    // The query arrives URL-encoded and is decoded here, before it is parsed as a
                    // Dynamic LINQ predicate.
                    paging.query = HttpUtility.UrlDecode(paging.query);
                }

                // "1=1" is an always-true predicate, so a null query leaves the set unfiltered. A
                // malformed query string throws here and ends as a 500 carrying the parse message.
                data = data.Where(paging.query == null ? "1=1" : paging.query);
                // The count is taken after filtering but before Skip/Take, so metadata is the
                // total number of matching rows, not the page size.
                def.metadata = data.Count();

                // Paging applies only when page_size is positive. page is 1-based: page 3 with
                // page_size 20 skips (3-1)*20 = 40 rows and takes 20. A page_size of 0 returns
                // every match, still sorted.
                if (paging.page_size > 0)
                {
                    if (!string.IsNullOrEmpty(paging.order_by))
                    {
                        data = data
                            .OrderBy(paging.order_by)
                            .Skip(((paging.page - 1) * paging.page_size))
                            .Take(paging.page_size);
                    }
                    else
                    {
                        // Without order_by the rows are sorted newest-first by Id, which gives
                        // Skip/Take a stable order between pages.
                        data = data
                            .OrderBy("Id desc")
                            .Skip(((paging.page - 1) * paging.page_size))
                            .Take(paging.page_size);
                    }
                }
                else
                    data = !string.IsNullOrEmpty(paging.order_by) ? data.OrderBy(paging.order_by) : data.OrderBy("Id desc");

                // select is a comma list of member names wrapped into a Dynamic LINQ
                // anonymous-type expression. For example, "Id,Status" becomes "new(Id,Status)", so
                // data holds only those fields.
                if (!string.IsNullOrEmpty(paging.select))
                {
                    paging.select = "new(" + paging.select + ")";
                    // Decoding happens after the wrap. An encoded list such as "Id%2CStatus" still
                    // ends up as "new(Id,Status)".
                    paging.select = HttpUtility.UrlDecode(paging.select);
                    def.data = data.Select(paging.select);
                }
                else
                {
                    // With no projection the query runs here and full entities are returned.
                    def.data = data.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when paging backup");
                def.meta = new Meta(500, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Returns every row visible to the caller, with the same roleLevel 1 versus company rule
        /// as paging. The predicate has no paging, ordering or Status condition.
        /// </summary>
        public async Task<DefaultResponse> GetAll(UserClaims user)
        {
            var def = new DefaultResponse();
            try
            {
                def.data = await _repository.All(true)
                    .Where(x => user.roleLevel == 1 || x.CompanyId == user.companyId)
                    .ToListAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when get all backups");
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Looks up one record by id within the caller's visible scope.
        /// </summary>
        public async Task<DefaultResponse> GetById(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");

                var report = await _repository.All(true)
                    .FirstOrDefaultAsync(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId));
                if (report == null)
                {
                    // This CommonException is caught by the generic handler below. The caller
                    // therefore receives code 500 with the not-found text, not 404.
                    throw new CommonException("Không tìm thấy bản ghi", 404);
                }
                def.data = report;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
                _logger.LogError(ex, "Error when get backup by id");
            }
            // The commit sits outside the try, so it runs on both the found and the error paths,
            // and any exception it raises is not caught here.
            await _unitOfWork.CommitChangesAsync();
            return def;
        }

        /// <summary>
        /// Inserts or updates a Backup depending on whether a record with entity.Id already exists.
        /// On update, server-side fields are carried over from the stored row, so values the caller
        /// sends for them are ignored.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, Backup entity)
        {
            var def = new DefaultResponse();
            try
            {
                var curEntity = await _repository.GetByKeyAsync(entity.Id, true);
                // A record that exists but belongs to another company is reported as 404 to
                // non-level-1 callers, the same answer as for a missing id.
                if (curEntity != null && userClaims.roleLevel != 1 && curEntity.CompanyId != userClaims.companyId)
                {
                    def.meta = new Meta(404, "Không tìm thấy bản ghi");
                    return def;
                }
                if (curEntity != null)
                {
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // Status, creation audit fields, ExecutionDate and CompanyId are copied from
                    // the stored row, so an update cannot move a record to another company or undo
                    // a soft delete. Only the Updated* fields take new values from the caller's
                    // claims.
                    entity.Status = curEntity.Status;
                    entity.CreatedById = curEntity.CreatedById;
                    entity.CreatedBy = curEntity.CreatedBy;
                    entity.CreatedAt = curEntity.CreatedAt;
                    entity.ExecutionDate = curEntity.ExecutionDate;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CompanyId = curEntity.CompanyId;
                    _repository.Update(entity);
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");
                    // A new record starts ACTIVE, gets its ExecutionDate and CreatedAt from the
                    // server clock, and is bound to the caller's companyId whatever the request
                    // carried.
                    entity.Status = ALSAVAN.Shared.Common.Enums.ApiEnums.EntityStatus.ACTIVE;
                    entity.ExecutionDate = DateTime.Now;
                    entity.CreatedById = userClaims.userId;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CreatedAt = DateTime.Now;
                    entity.CompanyId = userClaims.companyId;
                    await _repository.AddAsync(entity);
                }
                // One commit serves both branches. If it throws, the catch returns 500 and data
                // stays unset.
                await _unitOfWork.CommitChangesAsync();
                def.data = entity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when save backup");
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Soft-deletes one record: it stays in the table with Status DELETED and updated audit
        /// fields.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                var backup = await _repository.All(true)
                    .FirstOrDefaultAsync(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId));
                // A missing id and a record from another company both produce the same 404.
                if (backup == null)
                {
                    def.meta = new Meta(404, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }
                backup.UpdatedAt = DateTime.Now;
                backup.UpdatedById = userClaims.userId;
                backup.UpdatedBy = userClaims.fullName;
                backup.Status = ALSAVAN.Shared.Common.Enums.ApiEnums.EntityStatus.DELETED;
                _repository.Update(backup);
                await _unitOfWork.CommitChangesAsync();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when delete backup by id {id}");
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Soft-deletes every listed id the caller can see. Ids that do not exist or belong to
        /// another company are skipped without error. For example, ids [1,2,3] where only 2 is
        /// visible marks only record 2 and returns 200.
        /// </summary>
        public async Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<int> ids)
        {
            var def = new DefaultResponse();
            try
            {
                var backups = await _repository.All(true)
                    .Where(x => ids.Contains(x.Id) && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                    .ToListAsync();
                // 404 is returned only when none of the ids match, which includes an empty ids
                // list.
                if (backups == null || !backups.Any())
                {
                    def.meta = new Meta(404, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }

                // Unlike DeleteData, this loop sets only UpdatedAt and Status; UpdatedById and
                // UpdatedBy keep their previous values.
                foreach (var backup in backups)
                {
                    backup.UpdatedAt = DateTime.Now;
                    backup.Status = ALSAVAN.Shared.Common.Enums.ApiEnums.EntityStatus.DELETED;
                }
                _repository.UpdateRange(backups);
                await _unitOfWork.CommitChangesAsync();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when delete multiple backup");
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Handles the callback for a backup or clear job: it writes req.Status onto the matching
        /// record, commits, then queues a notification for the record's creator.
        /// </summary>
        public async Task<DefaultResponse> HandleApiBackUp(ALSAVAN.Ocr.Api.Models.Data.ResponseApiBackUp req)
        {
            var def = new DefaultResponse();
            
            try
            {
                _logger.LogInformation("HandleApiBackUp started with Status: {Status}, Message: {Message}, Id: {Id}",
                    req.Status, req.Message, req.Id);

                // Ids of zero or below get the same 404 as an id with no record, without touching
                // the database.
                if (req.Id > 0)
                {
                    // Tìm record Backup cần cập nhật trong DB
                    var backup = await _repository.All(true)
                                .Where(x => x.Id == req.Id)
                                .FirstOrDefaultAsync();
                    
                    // The lookup uses the id alone, with no company condition, because the
                    // callback carries no user claims.
                    if (backup != null)
                    {
                        // Update status dựa trên message type
                        if (req.Message.Contains("Clear") || req.Message.Contains("remove"))
                        {
                            // The checks are case-sensitive and run in order, so the first match
                            // wins. "Clear Backup done" goes here because "Clear" is tested before
                            // "Backup". "Backup finished" sets only BackupStatus. A message with
                            // neither word sets both fields. A null Message throws and ends as an
                            // Error response.
                            backup.ClearStatus = req.Status;
                        }
                        else if (req.Message.Contains("Backup"))
                        {
                            backup.BackupStatus = req.Status;
                        }
                        else
                        {
                            // Default fallback: update cả BackupStatus và ClearStatus
                            backup.BackupStatus = req.Status;
                            backup.ClearStatus = req.Status;
                        }

                        backup.UpdatedAt = DateTime.Now;
                        _repository.Update(backup);
                        // The status is committed before the notification is sent. If
                        // SendNotification then throws, the database already holds the new status,
                        // yet the caller gets an Error response.
                        await _unitOfWork.CommitChangesAsync();
                        
                        _logger.LogInformation("Backup record updated for ID: {BackupId}, Status: {Status}", 
                            req.Id, req.Status);

                        // The notification reaches the record's creator, or user id 0 when
                        // CreatedById is null. ItemId ties it back to the backup record, and Title
                        // and Message carry the callback's message and status.
                        var backupNotification = new DtoNotificationSignalRQueue
                        {
                            Id = Guid.NewGuid(),
                            UserId = backup.CreatedById ?? 0,
                            ItemId = req.Id,
                            Title = req.Message,
                            Message = req.Status,
                            IsRead = false
                        };
                        await _ocrProducer.SendNotification(backupNotification);
                        
                        _logger.LogInformation("Backup notification sent successfully for Status: {Status}, Message: {Message}", 
                            req.Status, req.Message);
                        
                        // The success payload is a JSON string that echoes the callback's Status,
                        // Message, Timestamp, Data and Id, not an object.
                        def = def.Success(
                            JsonSerializer.Serialize(new { req.Status, req.Message, req.Timestamp, req.Data, req.Id }),
                            "Backup notification sent successfully"
                        );
                    }
                    else
                    {
                        _logger.LogWarning("Backup record not found for ID: {BackupId}", req.Id);
                        def.meta = new Meta(404, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE);
                    }
                }
                else
                {
                    _logger.LogWarning("Backup record not found for ID: {BackupId}", req.Id);
                    def.meta = new Meta(404, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE);
                }
            }
            catch (Exception ex)
            {   
                _logger.LogError(ex, "Error in HandleApiBackUp: {Message}", ex.Message);
                def = def.Error("Error processing backup: " + ex.Message);
            }
            
            return def;
        }

        /// <summary>
        /// Sends a backup request for the record model.id. The final outcome arrives later through
        /// the configured webhook, which reaches HandleApiBackUp.
        /// </summary>
        public async Task<DefaultResponse> Backup(UserClaims user, BackupModel model)
        {
            var def = new DefaultResponse();
            try
            {
                // company_id and webhook_url are overwritten from the caller's claims and
                // configuration, so values supplied in the request body are discarded. A missing
                // configuration key leaves webhook_url as an empty string.
                model.company_id = user.companyId;
                model.webhook_url = _configuration["AppSettings:UrlWebhookBackupClear"] ?? string.Empty;
                _logger.LogInformation("Starting backup process for user: {UserId}, location: {Location}, type: {Type}, id: {Id}, webhook_url: {webhook_url}, location: {Location}, compression_type: {CompressionType}, company_id: {CompanyId}", 
                    user.userId, model.location, model.type, model.id, model.webhook_url, model.location, model.compression_type, model.company_id);

                var response = await UtilsService.Backup(_configuration, model);
                
                // A success status means only that the outside service accepted the request. The
                // record's BackupStatus is not changed on this path.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation("Backup request sent successfully. Response: {Response}", result);
                    
                    def = def.Success(new { BackupRecordId = model.id, Response = result }, "Backup request sent successfully");
                }
                else
                {
                    // Update status thất bại
                    var backup = await _repository.All(true)
                        .FirstOrDefaultAsync(x => x.Id == model.id && (user.roleLevel == 1 || x.CompanyId == user.companyId));
                    if (backup != null)
                    {
                        backup.BackupStatus = "failed";
                        backup.UpdatedAt = DateTime.Now;
                        _repository.Update(backup);
                        await _unitOfWork.CommitChangesAsync();
                    }

                    // The response body is read after the status update, so the failure is
                    // recorded even when the body holds no detail.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Backup request failed. Status: {StatusCode}, Content: {Content}", 
                        response.StatusCode, errorContent);
                    
                    def = def.Error($"Backup request failed: {response.StatusCode} - {errorContent}");
                }
            }
            catch (Exception ex)
            {   
                // Exceptions such as a failed connection land here without marking the record
                // failed, because the status update runs only on a non-success HTTP reply.
                _logger.LogError(ex, "Error in Backup method: {Message}", ex.Message);
                def = def.Error("Error processing backup: " + ex.Message);
            }
            
            return def;
        }

        /// <summary>
        /// Sends a clear request with the same flow as Backup. A rejected request sets ClearStatus,
        /// not BackupStatus, to "failed" on the visible record with id model.id.
        /// </summary>
        public async Task<DefaultResponse> ClearMinio(UserClaims user, ClearMinioModel model)
        {
            var def = new DefaultResponse();
            try
            {
                model.webhook_url = _configuration["AppSettings:UrlWebhookBackupClear"] ?? string.Empty;
                model.company_id = user.companyId;
                _logger.LogInformation("Starting clear minio process for user: {UserId}, type: {Type}, companyId: {CompanyId}", 
                    user.userId, model.type, model.company_id);

                var response = await UtilsService.ClearMinio(_configuration, model);
                
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation("Clear minio request sent successfully. Response: {Response}", result);
                    
                    // Success returns the raw response body as data, without the record id that
                    // Backup includes.
                    def = def.Success(result, "Clear minio request sent successfully");
                }
                else
                {
                    // Update status thất bại
                    var backup = await _repository.All(true)
                        .FirstOrDefaultAsync(x => x.Id == model.id && (user.roleLevel == 1 || x.CompanyId == user.companyId));
                    if (backup != null)
                    {
                        backup.ClearStatus = "failed";
                        backup.UpdatedAt = DateTime.Now;
                        _repository.Update(backup);
                        await _unitOfWork.CommitChangesAsync();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Clear minio request failed. Status: {StatusCode}, Content: {Content}", 
                        response.StatusCode, errorContent);
                    
                    def = def.Error($"Clear minio request failed: {response.StatusCode} - {errorContent}");
                }
            }
            catch (Exception ex)
            {   
                _logger.LogError(ex, "Error in ClearMinio method: {Message}", ex.Message);
                def = def.Error("Error processing clear minio: " + ex.Message);
            }
            
            return def;
        }

        /// <summary>
        /// Sends a selective clear request, following the same accept or mark-failed flow as
        /// ClearMinio and writing to ClearStatus.
        /// </summary>
        public async Task<DefaultResponse> ClearPostgresSelective(UserClaims user, ClearPostgresSelectiveModel model)
        {
            var def = new DefaultResponse();
            try
            {
                model.company_id = user.companyId;
                model.webhook_url = _configuration["AppSettings:UrlWebhookBackupClear"] ?? string.Empty;
                // The request is sent before the start log below. That log therefore appears only
                // once the call has returned, and not at all if the call throws.
                var response = await UtilsService.ClearPostgresSelective(_configuration, model);
                // {@Model} asks the logger to record the model's properties as a structured object
                // rather than its ToString text.
                _logger.LogInformation("Starting clear postgres selective process for user: {UserId}, type: {Type}, companyId: {CompanyId}, id: {Id}, url: {Url}, model: {@Model}", 
                    user.userId, model.type, model.company_id, model.id, model.webhook_url, model);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation("Clear postgres selective request sent successfully. Response: {Response}", result);
                    
                    def = def.Success(result, "Clear postgres selective request sent successfully");
                }
                else
                {
                    // Update status thất bại
                    var backup = await _repository.All(true)
                        .FirstOrDefaultAsync(x => x.Id == model.id && (user.roleLevel == 1 || x.CompanyId == user.companyId));
                    if (backup != null)
                    {
                        // Shares the ClearStatus field with ClearMinio, so a failure here
                        // overwrites any status an earlier clear left on the same record.
                        backup.ClearStatus = "failed";
                        backup.UpdatedAt = DateTime.Now;
                        _repository.Update(backup);
                        await _unitOfWork.CommitChangesAsync();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Clear postgres selective request failed. Status: {StatusCode}, Content: {Content}", 
                        response.StatusCode, errorContent);
                    
                    def = def.Error($"Clear postgres selective request failed: {response.StatusCode} - {errorContent}");
                }
            }
            catch (Exception ex)
            {   
                // Exceptions from the outgoing call or from reading its response come here, and
                // the record's ClearStatus stays as it was.
                _logger.LogError(ex, "Error in ClearPostgresSelective method: {Message}", ex.Message);
                def = def.Error("Error processing clear postgres selective: " + ex.Message);
            }
            
            return def;
        }
    }
}

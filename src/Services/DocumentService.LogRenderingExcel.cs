/*
 * Builds the data-log export workbook for the caller's company. Document rows and archive rows,
 * excluding the Global, Sample and AI folder types, are combined with Concat. They are left-joined
 * to transfer logs in the database and materialized. Activity logs with selected actions are then
 * loaded and left-joined to them in memory. Each resulting row, with null operation fields where
 * nothing matched, is boxed and handed to the list overload of DocumentLogRenderingExcel, which
 * returns the workbook bytes. Success logs an Export action; any exception is replaced by a
 * CommonException with status 500.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues;
using MassTransit;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using Microsoft.EntityFrameworkCore;
using static NPOI.HSSF.Util.HSSFColor;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService: IDocumentService
    {
        public async Task<byte[]> DocumentLogRenderingExcel(UserClaims userClaims, FilteredPaginationWithDate paging)
        {
            try
            {
                // Rows whose folder type casts to Global, Sample or AI are left out of both
                // sources below.
                DocumentType[] exceptTypeDoc = { DocumentType.Global, DocumentType.Sample, DocumentType.AI };
                var query = _entityRepo.All().Where(d => !exceptTypeDoc.Contains((DocumentType)d.FolderType) && d.CompanyId == userClaims.companyId);
                // Concat needs both projections to have the same anonymous shape; archive rows
                // contribute their DocumentId as Id, so a document can appear once from each
                // source.
                var sourceFrom = query.Select(d => new { Id = d.Id, Path = d.FilePath, Code = d.Code, CreatedDate = d.CreatedAt, CreatedBy = d.CreatedBy, CreatedByUser = d.CreatedByUser, Department = d.CompanyName, FolderName = d.FolderName })
                    .Concat(_archiveRepo.All().Where(d => !exceptTypeDoc.Contains((DocumentType)d.Folder.Type) && d.CompanyId == userClaims.companyId).Select(d => new { Id = d.DocumentId, Path = d.FilePath, Code = d.Code, CreatedDate = d.CreatedAt, CreatedBy = d.CreatedBy, CreatedByUser = d.CreatedByUser, Department = d.Company.Name, FolderName = d.Folder.Name }));
                // Two left joins: first each source row to logs by DocumentId, then that log's
                // TargetFileId to a log's Id, whose paths give FilePath and ArchiveTo. A source
                // with two matching logs yields two rows; a source with none yields a single row
                // with null log fields.
                var targetTo = (from source in sourceFrom
                                join log in _logRepo.All() on source.Id equals log.DocumentId into finalTable
                                from sourceTable in finalTable.DefaultIfEmpty()
                                join archiveUpdate in _logRepo.All() on sourceTable.TargetFileId equals archiveUpdate.Id into finalTableArchive
                                from sourceArchiveTable in finalTableArchive.DefaultIfEmpty()
                                select new { Id = source.Id, DocumentId = sourceTable.DocumentId, LogId = sourceTable.OriginalFileId, FileId = source.Path, FilePath = sourceArchiveTable.OriginalFilePath, ArchiveTo = sourceArchiveTable.TargetFilePath, Code = source.Code, SendCustomerTime = source.CreatedDate, SendCustomerBy = source.CreatedBy, SendCustomerByUser = source.CreatedByUser, Department = source.Department, FolderName = source.FolderName, EmailSend = sourceTable.CreatedBy, EmailReceive = sourceTable.TransferTo, TransferTime = sourceTable.CreatedAt, ReceiselTime = sourceTable.UpdatedAt }).ToList();

                // Only these ten actions are kept from the activity log.
                int[] logPerformActionIds = { (int)ApiEnums.Action.Export, (int)ApiEnums.Action.Add, (int)ApiEnums.Action.Edit, (int)ApiEnums.Action.Delete, (int)ApiEnums.Action.Submit, (int)ApiEnums.Action.Assign, (int)ApiEnums.Action.Login, (int)ApiEnums.Action.Lock, (int)ApiEnums.Action.An, (int)ApiEnums.Action.Un };
                // This query has no company filter and is read in full with ToList; the action
                // filter and the newest-first ordering run in memory afterwards.
                var queryLogCommon = (from logActivity in _logActivityRepo.All()
                                      join user in _userRepo.All() on logActivity.CreatedBy equals user.Email into _userJoin
                                      from leftUserJoin in _userJoin.DefaultIfEmpty()
                                      join role in _roleRepo.All() on leftUserJoin.RoleId equals role.Id into _roleJoin
                                      from leftRoleJoin in _roleJoin.DefaultIfEmpty()
                                      select new { DocumentId = logActivity.DocumentId, LogId = logActivity.DocumentLogId, Action = logActivity.Action, CreatedBy = logActivity.CreatedBy, CreatedByUser = logActivity.CreatedByUser, CreatedAt = logActivity.CreatedAt }).ToList().FindAll(d => logPerformActionIds.Contains((int)d.Action)).OrderByDescending(d => d.CreatedAt);
                // In-memory left join on DocumentId: each transfer row is repeated once per
                // matching activity, newest first because GroupJoin keeps the inner order. For
                // example, 2 transfer rows times 3 activities give 6 output rows; unmatched rows
                // get null Operation fields.
                var joinCtemsJoinLogActivities = (from cem in targetTo
                                          join logActivity in queryLogCommon on cem.DocumentId equals logActivity.DocumentId into finalTable
                                          from leftOutput in finalTable.DefaultIfEmpty()
                                          select new {
                                              DocumentId = cem.DocumentId, FileId = cem.FileId, LogId = cem.LogId, 
                                              OriginalFilePath = cem.FilePath, TargetFileId = cem.FileId, 
                                              TargetFilePath = cem.ArchiveTo, Code = cem.Code, CreatedDate = cem.SendCustomerTime,
                                              CreatedBy = cem.SendCustomerBy, CreatedByUser = cem.SendCustomerByUser, CompanyName = cem.Department,
                                              FolderName = cem.FolderName, TransferTo = cem.EmailReceive, TransferByUser = cem.EmailSend, RecepDate = cem.ReceiselTime, TransferDate = cem.TransferTime,
                                              OperationTime = leftOutput?.CreatedAt, OperationByUser = leftOutput?.CreatedByUser, Operation = leftOutput?.Action, OperationBy = leftOutput?.CreatedByUser
                                          }).ToList();
                // The list overload takes List<object>, so the anonymous rows are boxed here.
                List<object> aa = joinCtemsJoinLogActivities.Select(d => (object)d).ToList();

                byte[] bytes = DocumentLogRenderingExcel(aa);
                

                // Logged only on success; the catch path throws without an Export entry.
                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Kết xuất nhật ký dữ liệu", Shared.Common.Enums.ApiEnums.Action.Export, 200);

                return bytes;
            }
            catch (Exception ex)
            {
                // Callers get a generic 500 CommonException instead of the original exception.
                _logger.LogError("Error in DocumentLogRenderingExcel : ", ex.Message);
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, 500);
            }
        }
    }
}

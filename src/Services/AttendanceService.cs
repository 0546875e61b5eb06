/*
 * Serves create, read, update and delete operations for attendance records and their attendance
 * item lines, scoped by the caller's company unless the caller's role level is 1. Each public
 * method wraps its work in a try/catch and returns a DefaultResponse whose meta carries the status
 * code and message, so failures come back as response data rather than thrown exceptions. Reads go
 * through the repositories' All() queries, and writes go through the repositories plus the unit of
 * work, which commits the tracked changes. SaveData syncs the item lines against the stored ones
 * inside a serializable transaction. The delete methods mark headers DELETED and pass their lines
 * to DeleteRange.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Data;
using System.Linq.Dynamic.Core;
using System.Web;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public class AttendanceService : IAttendanceService
    {
        /// <summary>
        /// Shared by every write path: repository Add, Update and DeleteRange calls only stage
        /// changes, and nothing reaches the database until CommitChangesAsync runs on this unit of
        /// work.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IMapper _mapper;
        private readonly IAttendanceRepository _entityRepo;
        private readonly IAttendanceItemRepository _attendanceItemRepo;
        private readonly IUnitPriceItemRepository _unitPriceItemRepo;
        private readonly IDocumentRepository _documentRepo;
        public AttendanceService(
            IUnitOfWork unitOfWork,
            IMapper mapper,
            IAttendanceRepository entityRepo,
            IUnitPriceItemRepository unitPriceItemRepo,
            IAttendanceItemRepository attendanceItemRepo,
              IDocumentRepository documentRepo
        )
        {
            _unitOfWork = unitOfWork;
            _mapper = mapper;
            _entityRepo = entityRepo;
            _attendanceItemRepo = attendanceItemRepo;
            _unitPriceItemRepo = unitPriceItemRepo;
            _documentRepo = documentRepo;
        }
        /// <summary>
        /// Returns one filtered, ordered page of attendance headers. The query and select strings
        /// are dynamic LINQ text parsed by System.Linq.Dynamic.Core. A null paging object raises a
        /// CommonException, which the catch below turns into a 500 response carrying that
        /// exception's message.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                if (paging is not null)
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                    // Role level 1 sees every company's records. Any other role sees only rows
                    // whose CompanyId equals the caller's companyId.
                    var data = userClaims.roleLevel != 1 ? _entityRepo.All().Where(e => e.CompanyId == userClaims.companyId) : _entityRepo.All();
                    if (userClaims.roleLevel == 1)
                    {
                        data = _entityRepo.All();
                    }
                    if (paging.query != null)
                    {
                        // The filter arrives URL-encoded, so it is decoded before being parsed as
                        // a dynamic predicate.
                        paging.query = HttpUtility.UrlDecode(paging.query);
                    }
                    // A missing filter becomes "1=1", a predicate that matches every row.
                    data = data.Where(paging.query ?? "1=1");
                    // The total is counted after filtering but before paging, so metadata holds
                    // the full match count that clients use for page navigation.
                    def.metadata = data.Count();
                    if (paging.page_size > 0)
                    {
                        if (paging.order_by != null)
                        {
                            // Pages are 1-based. For example, page 3 with page_size 20 skips 40
                            // rows and takes 20. A page_size of 0 or less skips paging entirely
                            // and returns every match.
                            data = data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                        }
                        else
                        {
                            // Without an explicit order the newest Id comes first. Skip/Take also
                            // needs a defined order to give stable pages.
                            data = data.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                        }
                    }
                    else
                    {
                        if (paging.order_by != null)
                        {
                            data = data.OrderBy(paging.order_by);
                        }
                        else
                        {
                            data = data.OrderBy("Id desc");
                        }
                    }
                    if (paging.select != null && paging.select != "")
                    {
                        // A select such as "Id,WorkDate" becomes "new(Id,WorkDate)", a dynamic
                        // projection into an anonymous shape. It is decoded after the wrapping,
                        // just like the filter.
                        paging.select = "new(" + paging.select + ")";
                        paging.select = HttpUtility.UrlDecode(paging.select);
                        // The projected query itself is assigned here, not a list built by
                        // ToListAsync as in the branch below.
                        def.data = data.Select(paging.select);
                    }
                    else
                    {
                        def.data = await data.ToListAsync();
                    }
                }
                else
                {
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, StatusCodes.Status400BadRequest);
                }
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Loads one ACTIVE attendance header that the caller may see, with its item lines nested.
        /// Each line carries a list of the unit price items whose Id equals the line's
        /// UnitPriceItemId, so each list has at most one entry. Deleted or out-of-scope records
        /// come back as 404. Any exception comes back as a generic 500 message, without the
        /// exception text.
        /// </summary>
        public async Task<DefaultResponse> GetById(UserClaims userClaims, Guid id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                var data = await _entityRepo.All()
                    .Where(e => e.Id == id && e.Status == EntityStatus.ACTIVE && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId))
                    .Select(c => new
                    {
                        c.Id,
                        c.WorkDate,
                        c.NumberUser,
                        c.Status,
                        c.CompanyId,
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.CreatedBy,
                        c.UpdatedBy,
                        c.CreatedById,
                        c.UpdatedById,
                        c.Type,
                        attendanceItems = _attendanceItemRepo.All().Where(e => e.AttendanceId == c.Id).Select(x => new
                        {
                            x.Id,
                            x.AttendanceId,
                            x.UserId,
                            UnitPriceItems = _unitPriceItemRepo.All().Where(e => e.Id == x.UnitPriceItemId).Select(g => new
                            {
                                g.UnitPriceId,
                                g.Shift,
                                g.ShiftStart,
                                g.ShiftEnd,
                                g.Price,
                                g.Unit
                            }).ToList(),
                            x.HourStart,
                            x.HourEnd,
                            x.LunchBreak,
                            x.Note,
                            x.Status,
                            x.CompanyId,
                            x.CreatedAt,
                            x.CreatedById,
                            x.CreatedBy,
                            x.UpdatedAt,
                            x.UpdatedById,
                            x.UpdatedBy
                        }).ToList(),
                    }).FirstOrDefaultAsync();
                if (data == null)
                    def.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                else
                    def.data = data;
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return def;
        }
        /// <summary>
        /// Creates the record when Id is Guid.Empty and updates it otherwise. Every step runs
        /// inside one serializable transaction. Any exception rolls the transaction back and
        /// returns a 500 response carrying the exception's message, including the custom codes
        /// passed to CommonException below.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, AttendanceRequest entity)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                _unitOfWork.BeginTransaction(IsolationLevel.Serializable);
                if (entity.attendanceItems != null)
                {
                    // NumberUser counts distinct users, not lines. For example, lines for users A,
                    // A and B give 2. When attendanceItems is null, the incoming NumberUser value
                    // is kept.
                    entity.NumberUser = entity.attendanceItems.Select(a => a.UserId).Distinct().Count();
                }
                if (entity.Id == Guid.Empty)
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Thêm mới thành công!");
                    // On create, only one header may exist per WorkDate, Type and company.
                    var checkItemExist = _entityRepo.All()
                                        .Where(f => f.WorkDate == entity.WorkDate && f.Type == entity.Type && f.CompanyId == userClaims.companyId)
                                        .FirstOrDefault();
                    if (checkItemExist != null)
                    {
                        throw new CommonException("Ngày chấm công cùng phân hệ đã tồn tại!", 211);
                    }
                    entity.Id = Guid.NewGuid();
                    // The work date is stored with Unspecified kind, so no UTC/local conversion is
                    // applied to it.
                    entity.WorkDate = DateTime.SpecifyKind(entity.WorkDate, DateTimeKind.Unspecified);
                    entity.Status = EntityStatus.ACTIVE;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CreatedById = userClaims.userId;
                    entity.CompanyId = userClaims.companyId;
                    await _entityRepo.AddAsync(entity);
                    // The header is committed before its lines are added. Both writes still belong
                    // to the open transaction, and the final CommitTransaction makes them
                    // permanent together.
                    await _unitOfWork.CommitChangesAsync();
                    if (entity.attendanceItems != null)
                    {
                        foreach (var item in entity.attendanceItems)
                        {
                            item.Id = Guid.NewGuid();
                            item.AttendanceId = entity.Id;
                            item.UnitPriceItemId = item.UnitPriceItemId;
                            item.CreatedAt = DateTime.Now;
                            item.CreatedBy = userClaims.fullName;
                            item.CreatedById = userClaims.userId;
                            item.CompanyId = userClaims.companyId;
                            await _attendanceItemRepo.AddAsync(item);
                        }
                    }
                }
                else
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Sửa thông tin thành công!");
                    // The record must exist and be visible to the caller. Role level 1 can edit
                    // any company's record.
                    var curEntity = _entityRepo.All().Where(p => p.Id == entity.Id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId)).FirstOrDefault();
                    if (curEntity == null)
                    {
                        throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, StatusCodes.Status404NotFound);
                    }
                    entity.Status = EntityStatus.ACTIVE;
                    // Creation audit fields and CompanyId are copied from the stored row, so an
                    // update cannot change who created the record or which company owns it.
                    entity.CreatedAt = curEntity.CreatedAt;
                    entity.CreatedBy = curEntity.CreatedBy;
                    entity.CreatedById = curEntity.CreatedById;
                    entity.UpdatedAt = DateTime.Now;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedById = userClaims.userId;
                    entity.CompanyId = curEntity.CompanyId;
                    _entityRepo.Update(entity);
                    // The stored lines for this record become the working list. Each incoming line
                    // that matches one is removed from the list, so whatever remains afterwards is
                    // the set of lines the request dropped.
                    var attendanceItems = _attendanceItemRepo.All().Where(p => p.AttendanceId == entity.Id).ToList();
                    if (entity.attendanceItems != null)
                    {
                        foreach (var item in entity.attendanceItems)
                        {
                            // Matching is by line Id only among this record's lines. An incoming
                            // Id that does not belong to this record is treated as new and given a
                            // fresh Guid.
                            var IsExist = attendanceItems.Where(p => p.Id == item.Id).FirstOrDefault();
                            if (IsExist == null)
                            {
                                item.Id = Guid.NewGuid();
                                item.AttendanceId = entity.Id;
                                item.UnitPriceItemId = item.UnitPriceItemId;
                                item.CreatedAt = DateTime.Now;
                                item.CreatedBy = userClaims.fullName;
                                item.CreatedById = userClaims.userId;
                                item.CompanyId = userClaims.companyId;
                                await _attendanceItemRepo.AddAsync(item);
                            }
                            else
                            {
                                attendanceItems.Remove(IsExist);
                                item.UpdatedAt = DateTime.Now;
                                item.UpdatedBy = userClaims.fullName;
                                item.UpdatedById = userClaims.userId;
                                _attendanceItemRepo.Update(item);
                            }
                        }
                    }
                    // Leftover lines are set to DELETED before they are handed to DeleteRange.
                    attendanceItems.ForEach(e => e.Status = EntityStatus.DELETED);
                    _attendanceItemRepo.DeleteRange(attendanceItems);
                }
                await _unitOfWork.CommitChangesAsync();
                _unitOfWork.CommitTransaction();
                // The response echoes the saved request object, including any generated Ids.
                def.data = entity;
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
                _unitOfWork.RollbackTransaction();

            }
            return def;
        }

        /// <summary>
        /// Marks one attendance header DELETED and stamps the update audit fields. All of its lines
        /// are passed to DeleteRange. A missing record, or one that belongs to another company when
        /// the caller's role level is not 1, gives the same not-found error. That error, like any
        /// other, is logged and returned as a 500 response with its message.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, Guid id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                var entity = await _entityRepo.GetByKeyAsync(id);
                if (entity is null || (userClaims.roleLevel != 1 && entity.CompanyId != userClaims.companyId))
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, StatusCodes.Status404NotFound);
                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.Status = EntityStatus.DELETED;
                _entityRepo.Update(entity);
                var f = _attendanceItemRepo.All().Where(e => e.AttendanceId == entity.Id).ToList();
                _attendanceItemRepo.DeleteRange(f);
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
                Log.Error("Delete : ", e);
            }
            await _unitOfWork.CommitChangesAsync();
            return def;
        }
        /// <summary>
        /// Deletes several headers the same way as DeleteData, in one commit. Ids that don't exist
        /// or are outside the caller's scope are skipped silently. Only when none match is the
        /// not-found error raised. For example, with three ids, one of them another company's, a
        /// caller whose role level is not 1 deletes two and gets a 200 response.
        /// </summary>
        public async Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<Guid> ids)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                var entities = await _entityRepo.All().Where(e => ids.Contains(e.Id) && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId)).ToListAsync();
                if (entities is null || entities.Count == 0)
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, StatusCodes.Status404NotFound);
                foreach (var entity in entities)
                {
                    entity.UpdatedAt = DateTime.Now;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.Status = EntityStatus.DELETED;
                    _entityRepo.Update(entity);
                    // Each header's lines are queried separately, so the database is hit once per
                    // header before the single commit.
                    var f = _attendanceItemRepo.All().Where(e => e.AttendanceId == entity.Id).ToList();
                    _attendanceItemRepo.DeleteRange(f);
                }
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
                Log.Error("DeleteMulti : ", e);
            }
            await _unitOfWork.CommitChangesAsync();
            return def;
        }
    }
}

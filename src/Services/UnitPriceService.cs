/*
 * Serves CRUD for shift unit-price tables, each a header row plus its shift items, scoped by
 * company: a caller with roleLevel 1 reaches every company's rows and any other caller only rows
 * of its own companyId. Each method builds a DefaultResponse, catches its own exceptions and
 * reports them as a 500 meta instead of throwing. The two repositories only track changes, and
 * _unitOfWork.CommitChangesAsync writes them; SaveData also wraps its work in a serializable
 * transaction. The no-overlap rule that SaveData keeps per type and company is what lets
 * GetUnitPriceItemByDate expect a single table for a date.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Data;
using System.Linq.Dynamic.Core;
using System.Web;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    /// <summary>
    /// Shift unit-price tables: a header per Type with its validity window (EffectiveDate to
    /// ExpiryDate) and one item per shift.
    /// </summary>
    public class UnitPriceService : IUnitPriceService
    {
        /// <summary>
        /// Saves what both repositories track and owns the transaction that SaveData begins,
        /// commits or rolls back.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IUnitPriceRepository _entityRepo;
        private readonly IUnitPriceItemRepository _unitPriceItemRepo;

        public UnitPriceService(
            IUnitOfWork unitOfWork,
            IUnitPriceRepository entityRepo,
            IUnitPriceItemRepository unitPriceItemRepo
        )
        {
            _unitOfWork = unitOfWork;
            _entityRepo = entityRepo;
            _unitPriceItemRepo = unitPriceItemRepo;
        }

        public async Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // This method's own catch takes the exception, so the caller gets a 500 meta
                // carrying the bad-request text rather than a 400.
                if (paging is null)
                {
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, StatusCodes.Status400BadRequest);
                }
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // roleLevel 1 drops the company filter; All() has already hidden deleted and
                // deactivated rows.
                var data = _entityRepo.All().Where(e => userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId);
                if (paging.query != null)
                {
                    // The query comes URL-encoded, is decoded once here and is then parsed as a
                    // Dynamic LINQ predicate; a null query becomes "1=1", which matches every row.
                    paging.query = HttpUtility.UrlDecode(paging.query);
                }
                data = data.Where(paging.query ?? "1=1");
                // Counted after filtering but before ordering and paging, so metadata is the total
                // number of matches, not the size of this page.
                def.metadata = data.Count();
                data = data.OrderBy(paging.order_by ?? "Id desc");
                if (paging.page_size > 0)
                {
                    // Pages are 1-based: page 3 with page_size 20 skips 40 rows and takes 20. A
                    // page_size of 0 or less returns every match.
                    data = data.Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                }
                if (!string.IsNullOrEmpty(paging.select))
                {
                    // A select of "Id,Type" becomes "new(Id,Type)", a dynamic projection that is
                    // returned as a query, without ToListAsync.
                    def.data = data.Select(HttpUtility.UrlDecode("new(" + paging.select + ")"));
                }
                else
                {
                    def.data = await data.ToListAsync();
                }
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> GetById(UserClaims userClaims, int id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // Header and its items, ordered by ShiftStart, are fetched in one projection; a
                // row of another company fails the filter, so it answers 404, just as a missing id
                // does.
                var data = await _entityRepo.All()
                    .Where(e => e.Id == id && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId))
                    .Select(c => new
                    {
                        c.Id,
                        c.Type,
                        c.EffectiveDate,
                        c.ExpiryDate,
                        c.Status,
                        c.CompanyId,
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.CreatedBy,
                        c.UpdatedBy,
                        c.CreatedById,
                        c.UpdatedById,
                        unitPriceItems = _unitPriceItemRepo.All().Where(e => e.UnitPriceId == c.Id).OrderBy(e => e.ShiftStart).ToList(),
                    }).FirstOrDefaultAsync();
                if (data == null)
                    def.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                else
                    def.data = data;
            }
            catch (Exception e)
            {
                // The fixed error text is returned here, not the exception message.
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return def;
        }

        /// <summary>
        /// The items of the caller's company's price table of this type whose window holds the
        /// date (days compared, both ends included); an empty list when none does.
        /// </summary>
        public async Task<DefaultResponse> GetUnitPriceItemByDate(UserClaims userClaims, DateTime date, byte type)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // Only the day counts: a request at 14:30 on the last day of a window becomes that
                // day at 00:00, and since both ends are compared by date and are inclusive, that
                // table still matches.
                var day = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
                // Kept as a query, not a list, so EF Core sends it as a subquery of the item query
                // below. Unlike the other reads, there is no roleLevel exception: only the
                // caller's own company is searched.
                var unitPriceIds = _entityRepo.All()
                    .Where(e => e.Type == type && e.CompanyId == userClaims.companyId
                                && e.EffectiveDate.Date <= day && day <= e.ExpiryDate.Date)
                    .Select(e => e.Id);
                // Should several tables match, their items come back merged in one list ordered by
                // ShiftStart.
                def.data = await _unitPriceItemRepo.All()
                    .Where(e => unitPriceIds.Contains(e.UnitPriceId))
                    .OrderBy(e => e.ShiftStart)
                    .Select(e => new { e.Id, e.UnitPriceId, e.Shift, e.ShiftStart, e.ShiftEnd, e.Price, e.Unit })
                    .ToListAsync();
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
            }
            return def;
        }

        /// <summary>
        /// Adds (Id 0) or edits a price table with its items. Two tables of one type may not share a
        /// day, so that a date finds one table.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, UnitPriceRequest entity)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Serializable isolation keeps another save from slipping in an overlapping table
                // between the check below and the final commit.
                _unitOfWork.BeginTransaction(IsolationLevel.Serializable);
                // SpecifyKind keeps the clock value and clears only the Kind, so these values are
                // compared as plain date-times, the same way GetUnitPriceItemByDate treats its
                // day.
                entity.EffectiveDate = DateTime.SpecifyKind(entity.EffectiveDate, DateTimeKind.Unspecified);
                entity.ExpiryDate = DateTime.SpecifyKind(entity.ExpiryDate, DateTimeKind.Unspecified);
                // Two inclusive windows overlap when each starts no later than the other ends: an
                // existing window of days 1 to 10 and a new one of days 10 to 20 pass both tests,
                // since they share day 10. Excluding its own Id lets an edited table keep its
                // window.
                var overlap = _entityRepo.All()
                    .Where(f => f.Id != entity.Id && f.Type == entity.Type && f.CompanyId == userClaims.companyId
                                && f.EffectiveDate <= entity.ExpiryDate && entity.EffectiveDate <= f.ExpiryDate)
                    .FirstOrDefault();
                if (overlap != null)
                {
                    // The catch below turns this into a 500 meta carrying this message and rolls
                    // back.
                    throw new CommonException("Thời gian hiệu lực trùng với bảng đơn giá đã có!", 211);
                }
                if (entity.Id == 0)
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Thêm mới thành công!");
                    // A new table is always ACTIVE and owned by the caller's company, whatever the
                    // request carried.
                    entity.Status = EntityStatus.ACTIVE;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CreatedById = userClaims.userId;
                    entity.CompanyId = userClaims.companyId;
                    await _entityRepo.AddAsync(entity);
                    // This first save gives the header its generated Id, which the items need as
                    // UnitPriceId; the transaction can still undo it.
                    await _unitOfWork.CommitChangesAsync();
                    if (entity.unitPriceItems != null)
                    {
                        foreach (var item in entity.unitPriceItems)
                        {
                            // Resetting Id makes every item an insert, even if the client sent
                            // ids.
                            item.Id = 0;
                            item.UnitPriceId = entity.Id;
                            item.Status = EntityStatus.ACTIVE;
                            item.CreatedAt = DateTime.Now;
                            item.CreatedBy = userClaims.fullName;
                            item.CreatedById = userClaims.userId;
                            item.CompanyId = userClaims.companyId;
                            await _unitPriceItemRepo.AddAsync(item);
                        }
                    }
                }
                else
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Sửa thông tin thành công!");
                    // The table must be visible to the caller under the same company rule as the
                    // reads, or the edit fails with 404.
                    var curEntity = _entityRepo.All().Where(p => p.Id == entity.Id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId)).FirstOrDefault();
                    if (curEntity == null)
                    {
                        throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, StatusCodes.Status404NotFound);
                    }
                    // Status, creation audit and company are taken from the stored row, so a
                    // request cannot change them.
                    entity.Status = curEntity.Status;
                    entity.CreatedAt = curEntity.CreatedAt;
                    entity.CreatedBy = curEntity.CreatedBy;
                    entity.CreatedById = curEntity.CreatedById;
                    entity.CompanyId = curEntity.CompanyId;
                    entity.UpdatedAt = DateTime.Now;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedById = userClaims.userId;
                    // curEntity is already tracked, so AsyncGenericRepository.Update copies the
                    // request's values onto it rather than attaching a second instance.
                    _entityRepo.Update(entity);
                    // Holds the stored items; whatever is still in this list after the loop gets
                    // deleted.
                    var unitPriceItems = _unitPriceItemRepo.All().Where(p => p.UnitPriceId == entity.Id).ToList();
                    if (entity.unitPriceItems != null)
                    {
                        foreach (var item in entity.unitPriceItems)
                        {
                            // With stored items 5, 6 and 7 and a request holding items 5 and 8,
                            // item 5 is updated, 8 is inserted as new and 6 and 7 are deleted.
                            var isExist = unitPriceItems.Where(p => p.Id == item.Id).FirstOrDefault();
                            item.UnitPriceId = entity.Id;
                            item.CompanyId = entity.CompanyId;
                            if (isExist == null)
                            {
                                item.Id = 0;
                                item.Status = EntityStatus.ACTIVE;
                                item.CreatedAt = DateTime.Now;
                                item.CreatedBy = userClaims.fullName;
                                item.CreatedById = userClaims.userId;
                                await _unitPriceItemRepo.AddAsync(item);
                            }
                            else
                            {
                                // Taking the match out of the list is what spares it from the
                                // DeleteRange below.
                                unitPriceItems.Remove(isExist);
                                item.Status = isExist.Status;
                                item.CreatedAt = isExist.CreatedAt;
                                item.CreatedBy = isExist.CreatedBy;
                                item.CreatedById = isExist.CreatedById;
                                item.UpdatedAt = DateTime.Now;
                                item.UpdatedBy = userClaims.fullName;
                                item.UpdatedById = userClaims.userId;
                                _unitPriceItemRepo.Update(item);
                            }
                        }
                    }
                    // When the request has no item list at all, the list was never trimmed, so
                    // every stored item of the table is removed.
                    _unitPriceItemRepo.DeleteRange(unitPriceItems);
                }
                // Saves the header change, inserts, updates and deletions, then makes them final
                // with the transaction commit.
                await _unitOfWork.CommitChangesAsync();
                _unitOfWork.CommitTransaction();
                // Returned after saving, so the header and new items carry their generated ids.
                def.data = entity;
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
                // The rollback also undoes the early header save made on the add path.
                _unitOfWork.RollbackTransaction();
            }
            return def;
        }

        /// <summary>
        /// Delegates with a one-element list, so a missing or foreign id gives the same 404.
        /// </summary>
        public Task<DefaultResponse> DeleteData(UserClaims userClaims, int id) => DeleteMultiData(userClaims, new List<int> { id });

        /// <summary>
        /// Marks the tables deleted and removes their items; 404 when none of the ids is found.
        /// </summary>
        public async Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<int> ids)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Rows come back tracked, so the changes below are saved on commit. Ids that are
                // not found, belong to another company or are already deleted are skipped; the
                // call fails only when none is left.
                var entities = await _entityRepo.All().Where(e => ids.Contains(e.Id) && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId)).ToListAsync();
                if (entities.Count == 0)
                {
                    def.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }
                foreach (var entity in entities)
                {
                    entity.UpdatedAt = DateTime.Now;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    // The header is only marked deleted, which hides it from All(), while its
                    // items are removed outright.
                    entity.Status = EntityStatus.DELETED;
                    _unitPriceItemRepo.DeleteRange(_unitPriceItemRepo.All().Where(e => e.UnitPriceId == entity.Id).ToList());
                }
                // A single save writes every status change and item removal together, without an
                // explicit transaction.
                await _unitOfWork.CommitChangesAsync();
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
            }
            catch (Exception e)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, e.Message);
                Log.Error(e, "DeleteMulti unit prices");
            }
            return def;
        }
    }
}

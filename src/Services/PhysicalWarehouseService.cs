/*
 * Lists, reads, saves and soft-deletes physical warehouses and their items, limiting every lookup
 * to the caller's company unless the caller's roleLevel is 1. Each of the four request methods
 * catches its own exceptions and reports the outcome in the returned DefaultResponse's meta status
 * and message instead of throwing. Reads use AsNoTracking, while saves and deletes change tracked
 * rows or call Update and then persist through the unit of work. SaveData commits a new warehouse
 * first so its Id exists before the items that reference it are added.
 */
using System.Linq.Dynamic.Core;
using System.Web;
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
using Microsoft.EntityFrameworkCore;
using Serilog;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    /// <summary>
    /// Physical warehouses with their racks, shelves and boxes (items linked through ParentId).
    /// </summary>
    public class PhysicalWarehouseService : IPhysicalWarehouseService
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Commit point for changes staged through both repositories; nothing in this class
        /// persists until CommitChangesAsync runs.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IPhysicalWarehouseRepository _physicalWarehouseRepository;
        private readonly IPhysicalWarehouseItemRepository _physicalWarehouseItemRepository;

        public PhysicalWarehouseService(IMapper mapper, IUnitOfWork unitOfWork,
            IPhysicalWarehouseRepository physicalWarehouseRepository,
            IPhysicalWarehouseItemRepository physicalWarehouseItemRepository)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _physicalWarehouseRepository = physicalWarehouseRepository;
            _physicalWarehouseItemRepository = physicalWarehouseItemRepository;
        }

        public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // The CommonException is caught by this method's own handler, so the caller
                // receives meta 500 carrying the bad-request message.
                if (paging == null)
                {
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, 400);
                }
                def.meta = new Meta(200, "Thành công!");
                // The company scope is applied before the client's query text, so that text can
                // only narrow the rows further.
                var data = _physicalWarehouseRepository.All().Where(p => user.roleLevel == 1 || p.CompanyId == user.companyId);
                if (paging.query != null)
                {
                    paging.query = HttpUtility.UrlDecode(paging.query);
                }
                // "1=1" is a dynamic-LINQ predicate true for every row, so leaving out the query
                // applies no extra filter.
                data = data.Where(paging.query ?? "1=1");
                // Counted after filtering but before ordering and paging, so metadata is the total
                // number of matches. For example, with 45 matches, page 3 and page_size 20, Skip
                // 40 Take 20 returns 5 rows and metadata is 45.
                def.metadata = data.Count();
                data = data.OrderBy(paging.order_by ?? "Id desc");
                // A page_size of 0 or less returns every matching row; page is treated as 1-based.
                if (paging.page_size > 0)
                {
                    data = data.Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                }
                if (!string.IsNullOrEmpty(paging.select))
                {
                    // Builds a dynamic projection such as "new(Id, Name)". The result stays an
                    // unexecuted IQueryable, so the query only runs when def.data is enumerated
                    // later.
                    def.data = data.Select(HttpUtility.UrlDecode("new(" + paging.select + ")"));
                }
                else
                {
                    def.data = await data.ToListAsync();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including invalid dynamic-LINQ text, ends here with the exception
                // message. Earlier fields such as metadata may already be set.
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> GetById(UserClaims userClaims, int id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                var warehouse = await _physicalWarehouseRepository.All().AsNoTracking()
                    .Where(p => p.Id == id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                    .FirstOrDefaultAsync();
                // A missing warehouse and one owned by another company give the same 404.
                if (warehouse == null)
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                    return def;
                }
                var result = _mapper.Map<PhysicalWarehouseRequest>(warehouse);
                // Items are loaded whatever their Status, oldest first.
                result.PhysicalWarehouseItems = await _physicalWarehouseItemRepository.All().AsNoTracking()
                    .Where(p => p.PhysicalWarehouseId == id).OrderBy(p => p.CreatedAt).ToListAsync();
                def.meta = new Meta(200, "Thành công!");
                def.data = result;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this handler returns a fixed message and logs the
                // exception.
                def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
                Log.Error(ex, "View physical warehouse by Id");
            }
            return def;
        }

        /// <summary>
        /// Adds (Id 0) or edits the warehouse, then its items: an item whose Id is stored is
        /// updated, any other is added (keeping a client Id that children point to through
        /// ParentId), and stored items left out of the request are marked deleted.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, PhysicalWarehouseRequest entity)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                var warehouse = _mapper.Map<PhysicalWarehouse>(entity);
                if (entity.Id > 0)
                {
                    // Read without tracking and used only as the source of the values copied onto
                    // the mapped warehouse below.
                    var curEntity = await _physicalWarehouseRepository.All().AsNoTracking()
                        .Where(p => p.Id == entity.Id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                        .FirstOrDefaultAsync();
                    if (curEntity == null)
                    {
                        def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE);
                        return def;
                    }
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // Status, company and creation fields come from the stored row, so a request
                    // cannot change them; only the update fields take the caller's values.
                    warehouse.Status = curEntity.Status;
                    warehouse.CompanyId = curEntity.CompanyId;
                    warehouse.CreatedAt = curEntity.CreatedAt;
                    warehouse.CreatedBy = curEntity.CreatedBy;
                    warehouse.CreatedById = curEntity.CreatedById;
                    warehouse.UpdatedAt = DateTime.Now;
                    warehouse.UpdatedBy = userClaims.fullName;
                    warehouse.UpdatedById = userClaims.userId;
                    _physicalWarehouseRepository.Update(warehouse);
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");
                    warehouse.Status = EntityStatus.ACTIVE;
                    warehouse.CompanyId = userClaims.companyId;
                    warehouse.CreatedAt = DateTime.Now;
                    warehouse.CreatedBy = userClaims.fullName;
                    warehouse.CreatedById = userClaims.userId;
                    warehouse.UpdatedAt = DateTime.Now;
                    await _physicalWarehouseRepository.AddAsync(warehouse);
                    // This first commit stores the new warehouse so that warehouse.Id holds its
                    // key before the items are stamped with it.
                    await _unitOfWork.CommitChangesAsync();
                }

                // Loaded with tracking, so the status changes made to leftovers in the second loop
                // are saved by the final commit without an Update call. For a new warehouse this
                // list is empty.
                var existingItems = await _physicalWarehouseItemRepository.All()
                    .Where(p => p.PhysicalWarehouseId == warehouse.Id).ToListAsync();
                foreach (var item in entity.PhysicalWarehouseItems ?? new List<PhysicalWarehouseItem>())
                {
                    var existingItem = existingItems.FirstOrDefault(p => p.Id == item.Id);
                    item.PhysicalWarehouseId = warehouse.Id;
                    item.CompanyId = warehouse.CompanyId;
                    item.UpdatedAt = DateTime.Now;
                    item.UpdatedBy = userClaims.fullName;
                    item.UpdatedById = userClaims.userId;
                    if (existingItem == null)
                    {
                        // A non-empty Id that is not stored is kept, so an item's ParentId can
                        // point to a sibling added in the same request. For example, a new rack
                        // with Id X and a new shelf with ParentId X are both added, and X stays
                        // valid.
                        if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
                        item.Status = EntityStatus.ACTIVE;
                        item.CreatedAt = DateTime.Now;
                        item.CreatedBy = userClaims.fullName;
                        item.CreatedById = userClaims.userId;
                        await _physicalWarehouseItemRepository.AddAsync(item);
                        continue;
                    }
                    // Removing each matched item leaves only stored items missing from the
                    // request, which the next loop soft-deletes. An Id repeated in the request
                    // matches only once, and its second copy takes the add path.
                    existingItems.Remove(existingItem);
                    item.Status = existingItem.Status;
                    item.CreatedAt = existingItem.CreatedAt;
                    item.CreatedBy = existingItem.CreatedBy;
                    item.CreatedById = existingItem.CreatedById;
                    _physicalWarehouseItemRepository.Update(item);
                }
                foreach (var item in existingItems)
                {
                    item.Status = EntityStatus.DELETED;
                    item.UpdatedAt = DateTime.Now;
                    item.UpdatedBy = userClaims.fullName;
                    item.UpdatedById = userClaims.userId;
                }
                // One commit saves the item changes and, for an edit, the warehouse update.
                await _unitOfWork.CommitChangesAsync();
                // Returns the request object itself; new items carry the Ids assigned to them in
                // the loop.
                entity.Id = warehouse.Id;
                def.data = entity;
            }
            catch (Exception ex)
            {
                // For a new warehouse, a failure after the first commit leaves that warehouse
                // stored without its items.
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Loaded with tracking so that the status changes below are saved by the commit
                // without an Update call.
                var entity = await _physicalWarehouseRepository.All()
                    .Where(p => p.Id == id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                    .FirstOrDefaultAsync();
                if (entity == null)
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }
                // Every item of the warehouse is marked, including items already deleted, and each
                // gets fresh update fields.
                var items = await _physicalWarehouseItemRepository.All().Where(p => p.PhysicalWarehouseId == id).ToListAsync();
                entity.Status = EntityStatus.DELETED;
                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedBy = userClaims.fullName;
                entity.UpdatedById = userClaims.userId;
                foreach (var item in items)
                {
                    item.Status = EntityStatus.DELETED;
                    item.UpdatedAt = DateTime.Now;
                    item.UpdatedBy = userClaims.fullName;
                    item.UpdatedById = userClaims.userId;
                }
                await _unitOfWork.CommitChangesAsync();
                // The success meta is set only after the commit returns, so a failed save reports
                // 500 instead.
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
                Log.Error(ex, "Delete physical warehouse");
            }
            return def;
        }
    }
}

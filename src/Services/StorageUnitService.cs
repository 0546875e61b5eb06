/*
 * Manages storage unit records. It serves paged and single reads enriched with linked document box
 * numbers, company-scoped create, update and soft delete, PDF label printing through a report
 * helper, and an Excel catalogue export built from a template. It also makes two outbound HTTP
 * calls: one sends a markdown table built from document JSON to generate a profile name, and one
 * sends an uploaded handwritten file for processing. The methods returning DefaultResponse report
 * failures through meta codes, while the print and export methods log and rethrow. The only shared
 * state is the injected repositories, and writes take effect only when the unit of work commits.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence.Helpers;
using ALSAVAN.Ocr.Api.Persistence.Helpers.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Repositorires.Base;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NPOI.HPSF;
using Org.BouncyCastle.Ocsp;
using Serilog;
using Spire.Doc;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.AccessControl;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.Services;
using Spire.Doc.Documents;
using ALSAVAN.Ocr.Api.Repositories;
using Minio;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Net.Http;
using NPOI.SS.Util;

namespace ALSAVAN.Ocr.Api.Services
{
    /// <summary>
    /// Access rule shared by the read, write, print and export methods: a caller with roleLevel 1
    /// may act on any company's storage units, and any other caller only on units whose CompanyId
    /// equals its companyId.
    /// </summary>
    public class StorageUnitService : IStorageUnitService
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Changes queued through the repositories are persisted only when CommitChangesAsync runs
        /// on this unit of work.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly IArchivalFondRepository _archivalFondRepository;
        private readonly IArchiveRepository _archiveRepository;
        /// <summary>
        /// Document boxes point at storage units through a collection-valued StorageUnitId, so one
        /// box can belong to several units; every lookup in this class tests membership with
        /// Contains on that collection.
        /// </summary>
        private readonly IDocumentBoxRepository _documentBoxRepository;
        /// <summary>
        /// Read only by DeleteData, to block deletion of a unit still referenced by an active end
        /// document.
        /// </summary>
        private readonly IEndDocumentRepository _endDocumentRepository;
        /// <summary>
        /// Renders the PDFs of all three print methods from .docx templates.
        /// </summary>
        private readonly IDevExpressReportHelper _devExpressReportHelper;
        private readonly IDocumentRepository _documentRepository;
        /// <summary>
        /// Supplies the HttpClient for ProcessHoSoVietTay; GenerateMarkdownTable goes through
        /// UtilsService instead.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IStorageUnitRepository _storageUnitRepository;
        /// <summary>
        /// Each dependency comes from the container and is only stored here; no work happens until
        /// a method is called.
        /// </summary>
        public StorageUnitService(
            IMapper mapper,
            IUnitOfWork unitOfWork,
            IHttpContextAccessor httpContextAccessor,
            IConfiguration configuration,
            IStorageUnitRepository storageUnitRepository,
            IArchivalFondRepository archivalFondRepository,
            IDocumentBoxRepository documentBoxRepository,
            IEndDocumentRepository endDocumentRepository,
            IDevExpressReportHelper devExpressReportHelper,
            IArchiveRepository archiveRepository,
            IDocumentRepository documentRepository,
            IHttpClientFactory httpClientFactory
        )
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _contextAccessor = httpContextAccessor;
            _configuration = configuration;
            _storageUnitRepository = storageUnitRepository;
            _archivalFondRepository = archivalFondRepository;
            _archiveRepository = archiveRepository;
            _documentBoxRepository = documentBoxRepository;
            _endDocumentRepository = endDocumentRepository;
            _devExpressReportHelper = devExpressReportHelper;
            _documentRepository = documentRepository;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Returns one page of storage units plus paging totals; filtering comes from
        /// DefaultFilterPagination applied to paging, and the user argument does not enter the
        /// query.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(
            UserClaims user,
            FilteredPagination paging
        )
        {
            DefaultResponse def = new();
            try
            {
                var query = _storageUnitRepository.All(true);

                // Áp dụng filter mặc định
                query = ((IPaging<StorageUnit>)_storageUnitRepository).DefaultFilterPagination(paging);
                query = query.OrderByDescending(d => d.ConvertCodeFindFile);
                query = query.OrderByDescending(d => d.CreatedAt);

                // Phân trang
                int pageSize = paging.PageSize.HasValue && paging.PageSize.Value > 0 ? paging.PageSize.Value : 10;
                int pageIndex = paging.PageIndex.HasValue && paging.PageIndex.Value > 0 ? paging.PageIndex.Value : 1;

                // Counting runs on the filtered query before Skip and Take, so totalCount covers
                // every matching row and not just the current page.
                int totalRecord = await query.CountAsync();
                // Example: 23 matching rows with pageSize 10 gives 23 / 10.0 = 2.3, which rounds
                // up to 3 pages.
                int pageCount = (int)Math.Ceiling(totalRecord / (float)pageSize);

                // Zero-based offset of the first row on the page; with pageIndex 3 and pageSize 10
                // it is 20, so rows 21 to 23 of the example above are returned.
                int start = (pageIndex - 1) * pageSize;
                // For each unit, DocumentBoxNumber is built from the boxes whose StorageUnitId
                // collection contains that unit's Id; unlike GetById, it is returned as a list and
                // boxes of every status are included.
                var dataSelect = await query
                    .Select(d => new
                    {
                        d.Id,
                        d.Name,
                        d.Number,
                        d.Status,
                        d.Term,
                        d.ArchivalFondId,
                        d.ArchiveId,
                        d.StoragePeriod,
                        d.TotalPages,
                        d.TotalDocuments,
                        d.StartDate,
                        d.EndDate,
                        d.IndexNumber,
                        d.BoxNumber,
                        d.Box,
                        d.CreatedAt,
                        d.UpdatedAt,
                        d.CreatedBy,
                        d.UpdatedBy,
                        // Lấy danh sách DocumentBox Number từ DocumentBoxRepository
                        DocumentBoxNumber = _documentBoxRepository.All(false)
                            .Where(db => db.StorageUnitId != null && db.StorageUnitId.Contains(d.Id))
                            .Select(db => db.Number)
                            .ToList()
                    })
                    .Skip(start)
                    .Take(pageSize)
                    .ToListAsync();

                // Trả kết quả
                def.meta = new Meta(200, "Thành công!");
                // startIndex and endIndex are 1-based row positions for display; on the last page
                // endIndex stops at totalRecord, and for an empty result startIndex is 1 while
                // endIndex is 0.
                def.data = new
                {
                    data = dataSelect,
                    totalCount = totalRecord,
                    pageCount = pageCount,
                    pageSize = pageSize,
                    pageIndex = pageIndex,
                    startIndex = start + 1,
                    endIndex = Math.Min(start + pageSize, totalRecord)
                };
            }
            catch (Exception ex)
            {
                // Any failure becomes a 500 carrying the raw exception message, so this method
                // itself never throws.
                def.meta = new Meta(500, ex.Message);
                Log.Error(ex, "Get storageUnit by paging error");
            }
            return def;
        }

        /// <summary>
        /// Loads one unit by id, visible only when roleLevel is 1 or the unit's CompanyId matches
        /// the caller's.
        /// </summary>
        public async Task<DefaultResponse> GetById(UserClaims userClaims, Guid id)
        {
            var def = new DefaultResponse();
            try
            {
                // This 200 is replaced by 404 when no visible unit matches, or by 500 on an
                // exception.
                def.meta = new Meta(200, "Thành công!");
                // Box numbers are read in a separate query first, excluding DELETED boxes, then
                // embedded as a constant in the unit projection; this query runs even when the
                // unit turns out to be missing or to belong to another company.
                var documentBoxNumbers = await _documentBoxRepository.All(false)
                    .Where(db => db.StorageUnitId != null && db.StorageUnitId.Contains(id)
                        && db.Status != ApiEnums.EntityStatus.DELETED)
                    .Select(db => db.Number)
                    .AsNoTracking()
                    .ToListAsync();
                // Boxes numbered 3 and 7 yield "3, 7"; with no boxes the value is an empty string.
                string documentBoxNumberStr = string.Join(", ", documentBoxNumbers);

                var result = await _storageUnitRepository
                    .All(true)
                    .Where(e => e.Id == id && (userClaims.roleLevel == 1 || e.CompanyId == userClaims.companyId))
                    .Select(c => new
                    {
                        c.Id,
                        c.Name,
                        c.Number,
                        c.Status,
                        c.Term,
                        c.ArchivalFondId,
                        c.ArchiveId,
                        c.StoragePeriod,
                        c.TotalPages,
                        c.TotalDocuments,
                        c.StartDate,
                        c.EndDate,
                        c.IndexNumber,
                        c.BoxNumber,
                        c.Box,
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.CreatedBy,
                        c.UpdatedBy,
                        DocumentBoxNumber = documentBoxNumberStr
                    })
                    .AsNoTracking()
                    .FirstOrDefaultAsync();

                // A missing unit and one belonging to another company both end here as 404, so the
                // caller cannot tell whether the id exists in a different company.
                if (result == null)
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                else
                    def.data = result;
            }
            catch (Exception ex)
            {
                // Unlike GetByPage, the exception is logged and the client sees only a fixed
                // message.
                def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
                Log.Error(ex, "View storageUnit by Id");
            }
            return def;
        }

        /// <summary>
        /// Upserts a storage unit: if a row with entity.Id exists it is overwritten by the incoming
        /// entity, otherwise a new row is inserted under a fresh Id.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, StorageUnit entity)
        {
            var def = new DefaultResponse();
            try
            {
                var curEntity = await _storageUnitRepository.GetByKeyAsync(entity.Id, true);
                if (curEntity != null)
                {
                    // Only existing rows are checked against the caller's company; a new row is
                    // always assigned the caller's companyId further down.
                    if (userClaims.roleLevel != 1 && curEntity.CompanyId != userClaims.companyId)
                    {
                        def.meta = new Meta(403, "Không có quyền truy cập đơn vị bảo quản");
                        return def;
                    }
                   
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // Creation audit fields, Status and CompanyId are copied from the stored row,
                    // so an update cannot change them; every other column takes the incoming
                    // value.
                    entity.CreatedAt = curEntity.CreatedAt;
                    entity.CreatedBy = curEntity.CreatedBy;
                    entity.CreatedById = curEntity.CreatedById;
                    entity.Status = curEntity.Status;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CompanyId = curEntity.CompanyId;
                    _storageUnitRepository.Update(entity);
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");
                    // Any Id sent by the client that matched no row is discarded here, so saving
                    // with an unknown Id creates a new unit instead of failing.
                    entity.Id = Guid.NewGuid(); // Ensure ID is set for new entities
                    // New units start ACTIVE, and the update branch keeps the stored status, so
                    // SaveData never changes a unit's status.
                    entity.Status = ApiEnums.EntityStatus.ACTIVE;
                    entity.CreatedById = userClaims.userId;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CompanyId = userClaims.companyId;
                    await _storageUnitRepository.AddAsync(entity);
                    await _unitOfWork.CommitChangesAsync();

                  
                }
                await _unitOfWork.CommitChangesAsync();
                // The saved entity is echoed back with its server-set Id and audit fields.
                def.data = entity;
            }
            catch (Exception ex)
            {
                // Errors, including database failures, return 500 with the exception message and
                // are not logged in this method.
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Soft-deletes a storage unit after checking that it exists, that the caller may access
        /// it, and that nothing active still references it.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, Guid id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var entity = await _storageUnitRepository.GetByKeyAsync(id, true);
                if (entity == null)
                {
                    // CommonException carries 404 here and 403 or 409 below, but the catch in this
                    // method turns every exception into meta 500, so clients receive the message
                    // text with status 500.
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, 404);
                }
                if (userClaims.roleLevel != 1 && entity.CompanyId != userClaims.companyId)
                {
                    throw new CommonException("Không có quyền truy cập đơn vị bảo quản", 403);
                }


                //check entity Liên kết DocumentBox
                var isLinkedToDocumentBox = await _documentBoxRepository.All(false)
                    .AnyAsync(db => db.StorageUnitId != null && db.StorageUnitId.Contains(id)
                              && db.Status == ApiEnums.EntityStatus.ACTIVE);

                // Only ACTIVE boxes block deletion; boxes in any other status that list this unit
                // are ignored.
                if (isLinkedToDocumentBox)
                    throw new CommonException("ĐVBQ đã gắn với thông tin Hộp không thể xóa", 409);

                // check entity Liên kết EndDocument
                var isLinkedToEndocument = await _endDocumentRepository.All(false)
                                .AnyAsync(ed => ed.StorageUnitId == id && ed.Status == ApiEnums.EntityStatus.ACTIVE);
                // End documents reference a single unit through a scalar StorageUnitId, and again
                // only ACTIVE ones block deletion.
                if (isLinkedToEndocument)
                    throw new CommonException("ĐVBQ đã gắn với thông tin CTKT không thể xóa", 409);

                // The row is kept with Status DELETED rather than removed; GetById does not filter
                // on the unit's own status, so it still returns a deleted unit by id.
                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.Status = ApiEnums.EntityStatus.DELETED;
                _storageUnitRepository.Update(entity); // Chỉ đánh dấu là "Deleted"
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
                Log.Error("DELETE: ", ex);
            }
            await _unitOfWork.CommitChangesAsync();
            return def;
        }
        //print
        public async Task<byte[]> PrintStorageUnitNameAsync(UserClaims userClaims, List<Guid> storageUnitIds)
        {
            // Builds a PDF of storage unit name labels. Failures are logged and rethrown, so the
            // CommonException status codes reach whatever handles exceptions upstream.
            try
            {
                // A null or empty id list is rejected before any query runs.
                if (storageUnitIds == null || !storageUnitIds.Any())
                {
                    throw new CommonException("Danh sách StorageUnitId không được để trống", 400);
                }
                
                var storageUnits = await _storageUnitRepository.All(true)
                .Where(su => storageUnitIds.Contains(su.Id))
                .ToListAsync();

                // Ids that match no row are dropped silently; the method fails with 404 only when
                // none of them match.
                if (!storageUnits.Any())
                {
                    throw new CommonException("Không tìm thấy Đơn vị bảo quản nào", 404);
                }
                // For callers whose roleLevel is not 1, the request is all or nothing: a single
                // unit from another company refuses the whole batch with 403 rather than printing
                // only the permitted units.
                if (userClaims.roleLevel != 1)
                {
                    var unauthorizedUnits = storageUnits.Where(su => su.CompanyId != userClaims.companyId).ToList();
                    if (unauthorizedUnits.Any())
                    {
                        throw new CommonException("Không có quyền truy cập một số đơn vị bảo quản", 403);
                    }
                }

                // Each unit gives one dictionary with the single key Name, and a null name becomes
                // an empty string; rows follow the database's return order, not necessarily the
                // order of storageUnitIds.
                var data = new List<Dictionary<string, string>>();
                foreach (var storageUnit in storageUnits)
                {
                    data.Add(new Dictionary<string, string>
                {
                    { "Name", storageUnit.Name ?? "" }
                });
                }

                // The 404 check above guarantees at least one entry in data when this call runs,
                // and the helper's bytes are returned as is.
                byte[] reportBytes = await _devExpressReportHelper.GeneratePdfFromTemplateAsync("TenDVBQ.docx",
                    data,
                    1,
                    false, // Không dùng placeholder tùy chỉnh
                    1
                );

                return reportBytes;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the exception object, so no stack trace is
                // recorded here; the bare throw keeps the original stack for the caller.
                Log.Error("Lỗi khi in StorageUnitName: {Message}", ex.Message);
                throw;
            }
        }
        //New In mẫu file
        public async Task<byte[]> PrintArchiveNameAsync(UserClaims userClaims, List<Guid> storageUnitIds)
        {
            // Prints one archive label per storage unit through a string-list template, with the
            // same input, lookup and access rules as PrintStorageUnitNameAsync.
            try
            {
                if (storageUnitIds == null || !storageUnitIds.Any())
                {
                    throw new CommonException("Danh sách StorageUnitId không được để trống", 400);
                }

                // Get StorageUnits
                var storageUnits = await _storageUnitRepository.All(true)
                    .Where(su => storageUnitIds.Contains(su.Id))
                    .ToListAsync();

                if (!storageUnits.Any())
                {
                    throw new CommonException("Không tìm thấy Đơn vị bảo quản nào", 404);
                }
                if (userClaims.roleLevel != 1)
                {
                    var unauthorizedUnits = storageUnits.Where(su => su.CompanyId != userClaims.companyId).ToList();
                    if (unauthorizedUnits.Any())
                    {
                        throw new CommonException("Không có quyền truy cập một số đơn vị bảo quản", 403);
                    }
                }

                // Get Archives
                var archiveIds = storageUnits.Select(su => su.ArchiveId).Distinct().ToList();
                // Archives for all units are loaded in one query and then matched to each unit in
                // memory.
                var archives = await _archiveRepository.All(true)
                    .Where(a => archiveIds.Contains(a.Id))
                    .ToListAsync();

                // Prepare data for DevExpress
                var archiveNames = new List<string>();
                foreach (var storageUnit in storageUnits)
                {
                    var archive = archives.FirstOrDefault(a => a.Id == storageUnit.ArchiveId);
                    // A unit whose archive row is missing is skipped without error; if that leaves
                    // no labels, a 404 follows.
                    if (archive != null)
                    {
                        // For archive name "A" with StartDate 1 March 2020 and no EndDate, this
                        // gives "A - 01/03/2020 - ". The "/" in the format takes the current
                        // culture's date separator.
                        var archiveInfo = $"{(archive.Name ?? "")} - {(storageUnit.StartDate?.ToString("dd/MM/yyyy") ?? "")} - {(storageUnit.EndDate?.ToString("dd/MM/yyyy") ?? "")}";
                        archiveNames.Add(archiveInfo);
                    }
                }

                if (!archiveNames.Any())
                {
                    throw new CommonException("Không tìm thấy thông tin kho lưu trữ", 404);
                }

                // Generate PDF using DevExpress
                byte[] reportBytes = await _devExpressReportHelper.GeneratePdfFromStringsAsync(
                    "TenHoSo.docx", // Template name
                    archiveNames    
                );

                return reportBytes;
            }
            catch (Exception ex)
            {
                Log.Error("Lỗi khi in ArchiveName: {Message}", ex.Message);
                throw;
            }
        }
        //In thời hạn lưu trữ
        public async Task<byte[]> PrintArchivalFondNameTermAsync(UserClaims userClaims, List<Guid> storageUnitIds)
        {
            // Prints fond name and term labels per storage unit, with the same input, lookup and
            // access rules as the other print methods.
            try
            {
                if (storageUnitIds == null || !storageUnitIds.Any())
                {
                    throw new CommonException("Danh sách StorageUnitId không được để trống", 400);
                }

                // Get StorageUnits
                var storageUnits = await _storageUnitRepository.All(true)
                    .Where(su => storageUnitIds.Contains(su.Id))
                    .ToListAsync();

                if (!storageUnits.Any())
                {
                    throw new CommonException("Không tìm thấy Đơn vị bảo quản nào", 404);
                }
                if (userClaims.roleLevel != 1)
                {
                    var unauthorizedUnits = storageUnits.Where(su => su.CompanyId != userClaims.companyId).ToList();
                    if (unauthorizedUnits.Any())
                    {
                        throw new CommonException("Không có quyền truy cập một số đơn vị bảo quản", 403);
                    }
                }

                // Get ArchivalFonds
                var archivalFondIds = storageUnits.Select(su => su.ArchivalFondId).Distinct().ToList();
                // Fonds are loaded once for all units and matched per unit in memory.
                var archivalFonds = await _archivalFondRepository.All(true)
                    .Where(af => archivalFondIds.Contains(af.Id))
                    .ToListAsync();

                // Prepare data for DevExpress
                var data = new List<Dictionary<string, string>>();
                foreach (var storageUnit in storageUnits)
                {
                    var archivalFond = archivalFonds.FirstOrDefault(af => af.Id == storageUnit.ArchivalFondId);
                    // A unit whose fond row is missing contributes no row, and an all-empty result
                    // becomes a 404.
                    if (archivalFond != null)
                    {
                        var fondInfo = $"{(archivalFond.FondName ?? "").ToUpper()}\n{(storageUnit.Term ?? "").ToUpper()}";
                        // Each unit yields a FondName/term pair, with null values sent as empty
                        // strings.
                        data.Add(new Dictionary<string, string>
                        {
                            { "FondName", archivalFond.FondName ?? "" },
                            { "term", storageUnit.Term ?? "" }
                        });
                    }
                }

                if (!data.Any())
                {
                    throw new CommonException("Không tìm thấy thông tin phông lưu trữ", 404);
                }

                // Generate PDF using DevExpress
                byte[] reportBytes = await _devExpressReportHelper.GeneratePdfFromTemplateAsync(
                    "ArchivalFondsAndTerm.docx",
                    data,
                    1, // position
                    true, // useCustomPlaceholders
                    2 // customPosition
                );

                return reportBytes;
            }
            catch (Exception ex)
            {
                Log.Error("Lỗi khi in ArchivalFondNameTerm: {Message}", ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Gen tên Box từ Nội dung tài liệu (Gen tự động)
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="archiveId"></param>
        /// <returns></returns>
        public async Task<DefaultResponse> GenerateMarkdownTable(UserClaims userClaims, int archiveId)
        {
            // Collects the JSON content of every document whose FolderId equals archiveId, turns
            // it into a markdown table, and sends that table to an external service through
            // UtilsService.CreateProfileName; the service's response body is returned unparsed.
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Lấy tất cả Document của Archive
                var documents = await _documentRepository.All(true)
                    .Where(d => d.FolderId == archiveId && !string.IsNullOrEmpty(d.JsonContent))
                    .Select(d => d.JsonContent)
                    .ToListAsync();

                // If no document has non-empty JsonContent, the method returns 404 without calling
                // the service.
                if (!documents.Any())
                {
                    def.meta = new Meta(404, "Không tìm thấy tài liệu phù hợp");
                    return def;
                }

                // Định nghĩa các trường cần hiển thị trong bảng
                var fields = new List<string> { "Số, ký hiệu", "Ngày tháng", "Tên loại và trích yếu", "Tác giả" };

                // Tạo bảng Markdown từ dữ liệu
                string markdownTable = MarkdownTableHelper.GenerateMarkdownTableFromJsonContent(documents, fields);

                Log.Information("Bắt đầu gửi dữ liệu");
                var model = new CreateProfileNameModel();
                // The template and customer ids are sent as 0, and only info carries content.
                model.config_template_id = 0;
                model.customer_id = 0;
                model.info = markdownTable; // Use the markdown table generated

                var ocrResponse = await UtilsService.CreateProfileName(_configuration, model);
                // A non-success status does not throw: the body is read and reported as meta 500
                // with that text appended.
                if (ocrResponse.IsSuccessStatusCode)
                {
                    string result = await ocrResponse.Content.ReadAsStringAsync();
                    Log.Information($"OCR service response: {result}");
                    // def.data holds the raw response string, so the client must parse it itself.
                    def.data = result;
                    def.meta = new Meta(200, "Thành công!");
                }
                else
                {
                    string errorResult = await ocrResponse.Content.ReadAsStringAsync();
                    Log.Error($"OCR service error: {errorResult}");
                    def.meta = new Meta(500, "Có lỗi xảy ra: " + errorResult);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the query, the table helper or the HTTP call all end here as 500
                // with the exception message.
                Log.Error("Lỗi khi sinh tên storage unit từ archive {ArchiveId}: {Message}", archiveId, ex.Message);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }
        /// <summary>
        /// xuất excel tt tiên hành, Mục lục hồ sơ
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="storageUnitIds"></param>
        /// <returns></returns>
        /// <exception cref="CommonException"></exception>
        public async Task<byte[]> ExportMLHS(UserClaims userClaims, List<Guid> storageUnitIds)
        {
            // Builds the records catalogue Excel file from a template, with one row per permitted
            // storage unit, grouped under its box numbers.
            try
            {
                // The template path is relative, so File.Exists below resolves it against the
                // process's current working directory.
                string templatePath = Path.Combine("wwwroot", "templates", "MucLucHoSo.xlsx");
                string fileName = "MucLucHoSo.xlsx";
                // Unlike the print methods, units from other companies are filtered out in the
                // query rather than refused, so a caller whose roleLevel is not 1 gets only its
                // own units and a 404 only when none remain.
                var storageUnits = await _storageUnitRepository.All(true)
                 .Where(su => storageUnitIds.Contains(su.Id) && (userClaims.roleLevel == 1 || su.CompanyId == userClaims.companyId))
                 .ToListAsync();
                if (!storageUnits.Any())
                {
                    throw new CommonException("Không tìm thấy dữ liệu StorageUnit phù hợp", 404);
                }
                
               

                // Get additional related data
                var archivalFondIds = storageUnits.Select(su => su.ArchivalFondId).Distinct().ToList();
                var archiveIds = storageUnits.Select(su => su.ArchiveId).Distinct().ToList();

                var archivalFonds = await _archivalFondRepository.All(true)
                    .Where(af => archivalFondIds.Contains(af.Id))
                    .ToListAsync();

                var archives = await _archiveRepository.All(true)
                    .Where(a => archiveIds.Contains(a.Id))
                    .ToListAsync();

                // Box rows for all requested ids are loaded once, sorted by Number, and matched to
                // each unit in memory; boxes of every status are included.
                var boxNumbers = await _documentBoxRepository.All(false)
                .Where(db => db.StorageUnitId != null && db.StorageUnitId.Any(suId => storageUnitIds.Contains(suId)))
                .Select(db => new { db.StorageUnitId, db.Number })
                .AsNoTracking()
                .OrderBy(x => x.Number)
                .ToListAsync();

                var storageUnitExportData = new List<StorageUnitExport>();

                foreach (var storageUnit in storageUnits)
                {
                    var archivalFond = archivalFonds.FirstOrDefault(af => af.Id == storageUnit.ArchivalFondId);
                    var archive = archives.FirstOrDefault(a => a.Id == storageUnit.ArchiveId);

                    var documentBoxes = boxNumbers
                        .Where(db => db.StorageUnitId != null && db.StorageUnitId.Contains(storageUnit.Id))
                        .ToList();

                    string documentBoxNumberStr;
                    // When no box references the unit, the unit's own BoxNumber text is used;
                    // otherwise the linked box numbers are joined, for example "3, 7", in the
                    // Number order of the query.
                    if (!documentBoxes.Any())
                    {
                        documentBoxNumberStr = storageUnit.BoxNumber ?? ""; // Fallback to StorageUnit.BoxNumber
                    }
                    else
                    {
                        documentBoxNumberStr = string.Join(", ", documentBoxes.Select(db => db.Number));
                    }

                    // Xử lý time range an toàn
                    string timeRange = "";
                    // With both dates the range reads "01/01/2020 - 31/12/2020"; with one date it
                    // gets the "Từ" or "Đến" prefix, and with neither it stays empty.
                    if (storageUnit.StartDate.HasValue && storageUnit.EndDate.HasValue)
                    {
                        timeRange = $"{storageUnit.StartDate.Value:dd/MM/yyyy} - {storageUnit.EndDate.Value:dd/MM/yyyy}";
                    }
                    else if (storageUnit.StartDate.HasValue)
                    {
                        timeRange = $"Từ {storageUnit.StartDate.Value:dd/MM/yyyy}";
                    }
                    else if (storageUnit.EndDate.HasValue)
                    {
                        timeRange = $"Đến {storageUnit.EndDate.Value:dd/MM/yyyy}";
                    }

                    // Notes is always empty, so the template receives a blank value for that
                    // column.
                    var exportItem = new StorageUnitExport
                    {
                        BoxNumber = documentBoxNumberStr,
                        Number = storageUnit.Number ?? "",
                        Name = storageUnit.Name ?? "",
                        TimeRange = timeRange,
                        TotalPages = storageUnit.TotalPages,
                        TotalDocuments = storageUnit.TotalDocuments,
                        StoragePeriod = storageUnit.StoragePeriod ?? "",
                        Notes = ""
                    };

                    storageUnitExportData.Add(exportItem);
                }
                // Rows sharing the same BoxNumber text form one group, and groups are ordered by
                // their smallest Number. Inside each group, every row after the first has
                // BoxNumber cleared so the box label appears once. Example: units "02" and "01"
                // both in box "5" give row "01" with "5", then row "02" with null. Numbers compare
                // as strings, so "10" sorts before "9".
                storageUnitExportData = storageUnitExportData
                .GroupBy(item => item.BoxNumber)
                .OrderBy(group => group.Min(x => x.Number))
                .SelectMany(group =>
                {
                    var list = group.OrderBy(item => item.Number).ToList();
                    for (int i = 1; i < list.Count; i++)
                    {
                        list[i].BoxNumber = null;
                    }
                    return list;
                })
                .ToList();

                
                // The template's existence is checked only after the data is built; a missing file
                // fails with 404 naming fileName.
                if (!File.Exists(templatePath))
                {
                    throw new CommonException($"Không tìm thấy file template: {fileName}", 404);
                }
                // Define properties to export
                var exportProperties = new[]
                {
                "BoxNumber",
                "Number",
                "Name",
                "TimeRange",
                "TotalPages",
                "TotalDocuments",
                "StoragePeriod",
                "Notes"
            };

                // Every name in exportProperties must match a StorageUnitExport member, and
                // ExcelHelper receives them in this order.
                byte[] excelBytes = ExcelHelper.ExportToExcelWithTemplateAsBytes(storageUnitExportData, templatePath, 3, 1, exportProperties);

                return excelBytes;
            }
            catch (Exception ex)
            {
                Log.Error("Lỗi khi xuất Excel thống kê hồ sơ: {Message}", ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Xử lý hồ sơ viết tay 
        /// </summary>
        /// <param name="uploadFile"></param>
        /// <returns></returns>
        public async Task<DefaultResponse> ProcessHoSoVietTay(IFormFile uploadFile)
        {
            // Forwards one uploaded file to an external service as multipart form data and returns
            // the deserialized HoSoVietTayResponse. It takes no user claims, so no company check
            // applies.
            DefaultResponse def = new DefaultResponse();

            try
            {
                // A missing or zero-length upload is refused with 400 before any network call.
                if (uploadFile == null || uploadFile.Length == 0)
                {
                    def.meta = new Meta(400, "File không được để trống");
                    return def;
                }

                // Lấy URL từ configuration
                string apiUrl = _configuration["AppSettings:HoSoVietTay"] ?? "http://203.0.113.10:9090/api/hoso_viettay";

                // The timeout must be set before the client's first request, because HttpClient
                // rejects changes to Timeout once it has started sending.
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromMinutes(5); // Set timeout 5 phút

                // Tạo multipart form data với file
                using var multipartContent = new MultipartFormDataContent();

                // Đọc file thành byte array
                using var fileStream = uploadFile.OpenReadStream();
                // The upload stream is wrapped rather than copied into a byte array; its using
                // declaration keeps it open until the method returns, after PostAsync has consumed
                // it.
                var streamContent = new StreamContent(fileStream);
                // A missing content type is sent as application/pdf; the form field name
                // "upload_file" is what the remote API receives.
                streamContent.Headers.ContentType = new MediaTypeHeaderValue(uploadFile.ContentType ?? "application/pdf");

                // Add file vào request với name "upload_file"
                multipartContent.Add(streamContent, "upload_file", uploadFile.FileName);

                // Gửi request đến API
                var response = await httpClient.PostAsync(apiUrl, multipartContent);

                // The remote status code is passed straight through as the meta code, so a 422
                // from the service becomes meta 422 with its body in the message.
                if (!response.IsSuccessStatusCode)
                {
                    string errorContent = await response.Content.ReadAsStringAsync();
                    Log.Error("Lỗi khi gọi API hồ sơ viết tay: {StatusCode} - {ErrorContent}", response.StatusCode, errorContent);
                    def.meta = new Meta((int)response.StatusCode, $"Lỗi khi gọi API hồ sơ viết tay: {response.StatusCode} - {errorContent}");
                    return def;
                }

                // Parse response
                string responseContent = await response.Content.ReadAsStringAsync();
                // A body of JSON null deserializes to null and is reported as 500; malformed JSON
                // throws and lands in the catch.
                var result = JsonConvert.DeserializeObject<HoSoVietTayResponse>(responseContent);

                if (result == null)
                {
                    def.meta = new Meta(500, "Không thể parse response từ API");
                    return def;
                }

                Log.Information("Xử lý hồ sơ viết tay thành công cho file: {FileName}", uploadFile.FileName);

                // Trả về data
                def.data = result;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                // Timeouts, network errors and JSON errors also end here as 500 with the exception
                // message.
                Log.Error("Lỗi khi xử lý file hồ sơ viết tay: {Message}", ex.Message);
                def.meta = new Meta(500, $"Có lỗi xảy ra khi xử lý file: {ex.Message}");
            }

            return def;
        }


    }
}

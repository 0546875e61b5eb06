/*
 * Manages document boxes for the OCR API: paged listing, lookup by id, insert-or-update, soft
 * delete, building a storage-unit markdown table for an OCR profile-name call, and rendering box
 * labels to PDF. Reads use repository queryables projected to anonymous shapes. Writes stamp audit
 * fields from the caller's UserClaims and then commit through the unit of work. Most methods
 * return a DefaultResponse whose meta holds a status code and message, and each catches every
 * exception and reports it as a 500 rather than rethrowing. PrintDocumentBox instead returns raw
 * PDF bytes, or null on any failure.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence.Helpers.Interfaces;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Services.Mappers;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Services;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Serilog;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;


namespace ALSAVAN.Ocr.Api.Services
{
    public class DocumentBoxService : IDocumentBoxService
    {
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly IArchivalFondRepository _archivalFondRepository;
        private readonly IStorageUnitRepository _storageUnitRepository;
        private readonly IDocumentBoxRepository _documentBoxRepository;
        private readonly IDevExpressReportHelper _devExpressReportHelper;


        public DocumentBoxService(IMapper mapper, IUnitOfWork unitOfWork, 
            IHttpContextAccessor httpContextAccessor, IConfiguration configuration,
            IArchivalFondRepository archivalFondRepository, 
            IStorageUnitRepository storageUnitRepository,
            IDocumentBoxRepository documentBoxRepository,
            IDevExpressReportHelper devExpressReportHelper)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _contextAccessor = httpContextAccessor;
            _configuration = configuration;
            _documentBoxRepository = documentBoxRepository;
            _archivalFondRepository = archivalFondRepository;
            _storageUnitRepository = storageUnitRepository;
            _devExpressReportHelper = devExpressReportHelper;
        }

        /// <summary>
        /// Lists boxes page by page and adds each box's archival fond name beside its
        /// ArchivalFondId. The paging extension applies the FilteredPagination, and only its Data
        /// part goes into the response.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging)
        {
            var def = new DefaultResponse();
            try
            {
                // Success is set first so that any exception in the query or paging replaces it
                // with a 500 carrying the exception message.
                def.meta = new Meta(200, "Thành công!");
                var queryable = _documentBoxRepository.All(true).Select(x => new
                {
                    x.Id,
                    x.Number,
                    x.Term,
                    x.ArchivalFondId,
                    ArchivalFondName = _archivalFondRepository.All(true).Where(f => f.Id == x.ArchivalFondId).Select(f => f.FondName).FirstOrDefault(),
                    x.NameDocumentCategory
                });
                def.data = (await queryable.GetByPage(paging, _mapper)).Data;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
                Log.Error("GET BY PAGE: ", ex);
            }
            return def;
        }

        /// <summary>
        /// Returns one box's fields, including its status and audit columns, or a 404 meta when no
        /// row has the given id.
        /// </summary>
        public async Task<DefaultResponse> GetById(UserClaims userClaims, Guid id)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var queryable = _documentBoxRepository.All(true)
                    .Where(e => e.Id == id).Select(c => new
                    {
                        c.Id,
                        c.StorageUnitId,
                        c.Number,
                        c.Status,
                        c.NameDocumentCategory,
                        c.ArchivalFondId,
                        c.Term,
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.CreatedBy,
                        c.UpdatedBy
                    });
                var dataCategory = await queryable.FirstOrDefaultAsync();
                if (dataCategory == null)
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                else def.data = dataCategory;
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this one returns the shared generic error message
                // instead of the exception text.
                def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return def;
        }

        /// <summary>
        /// Chooses update or insert by whether a stored box already has entity.Id. The caller's
        /// object is saved as given, except for the fields overwritten below.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, DocumentBox entity)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                var curEntity = await _documentBoxRepository.GetByKeyAsync(entity.Id, true);
                if (curEntity != null)
                {
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // On update, Status and the creation audit fields are copied from the stored
                    // row, so a client payload cannot change them. CompanyId is reset to the
                    // caller's company.
                    entity.Status = curEntity.Status;
                    entity.CreatedAt = curEntity.CreatedAt;
                    entity.CreatedBy = curEntity.CreatedBy;
                    entity.CreatedById = curEntity.CreatedById;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CompanyId = userClaims.companyId;
                    _documentBoxRepository.Update(entity);
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");
                    // On insert, any id the client sent is replaced, so a payload with Guid.Empty
                    // or an unknown id always gets a fresh key and an ACTIVED status.
                    entity.Id = Guid.NewGuid();
                    entity.Status = EntityStatus.ACTIVED;
                    entity.CreatedById = userClaims.userId;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CompanyId = userClaims.companyId;
                    await _documentBoxRepository.AddAsync(entity);
                    await _unitOfWork.CommitChangesAsync();
                }
                await _unitOfWork.CommitChangesAsync();
                // The response returns the entity with the id and audit values assigned above.
                def.data = entity;          }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Soft-deletes a box by setting its status to DELETED and stamping the update fields. The
        /// row itself stays in the store.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, Guid id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var entity = await _documentBoxRepository.GetByKeyAsync(id, true);
                if (entity == null)
                {
                    // Throwing sends the not-found message through the catch block, which copies
                    // it into meta.
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, 404);
                }
                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.Status = EntityStatus.DELETED;
                _documentBoxRepository.Update(entity);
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

        /// <summary>
        /// Looks up storage units by id and turns their names into a one-column markdown table. It
        /// sends that table to the OCR service to create a profile name and returns the service's
        /// raw response body as data.
        /// </summary>
        public async Task<DefaultResponse> GenerateMarkdownTable(UserClaims userClaims, List<Guid> storageUnitIds)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // An empty or null id list stops here with a 400. Because of this early return,
                // storageUnitIds is always non-null by the time the catch block reads it.
                if (storageUnitIds == null || !storageUnitIds.Any())
                {
                    def.meta = new Meta(400, "Danh sách ID storage units không được để trống");
                    return def;
                }

                var storageUnits = await _storageUnitRepository.All(true)
                    .Where(su => storageUnitIds.Contains(su.Id))
                    .Select(su => new { su.Name })
                    .ToListAsync();

                // Ids with no matching unit are dropped without notice. For example, three ids of
                // which two exist give a two-row table, and only zero matches yields the 404.
                if (!storageUnits.Any())
                {
                    def.meta = new Meta(404, "Không tìm thấy đơn vị bảo quản nào");
                    return def;
                }

                // Prepare params
                var headers = new List<string> { "Tên ĐVBQ" };
                
                // Create JsonContent for each storage unit
                var jsonContents = storageUnits.Select(su => $"[{{\"Name\":\"Tên ĐVBQ\",\"Value\":\"{su.Name}\"}}]").ToList();
                var markdownTable = Ocr.Api.Persistence.Helpers.MarkdownTableHelper.GenerateMarkdownTableFromJsonContent(jsonContents, headers);

                // Call OCR service to create profile name
                Log.Information("Bắt đầu gửi dữ liệu");
                
                // Both ids are sent as 0; only info carries data from this method.
                var request = new CreateProfileNameModel
                {
                    config_template_id = 0,
                    customer_id = 0,
                    info = markdownTable
                };

                var response = await UtilsService.CreateProfileName(_configuration, request);

                // The body is read in both branches. On success it is returned unparsed. On
                // failure it is appended to the 500 message, so the caller sees the service's own
                // error text.
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Log.Information($"OCR service response: {responseContent}");
                    
                    def.data = responseContent;
                    def.meta = new Meta(200, "Thành công!");
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Log.Error($"OCR service error: {errorContent}");
                    def.meta = new Meta(500, "Có lỗi xảy ra: " + errorContent);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Lỗi khi tạo markdown table từ storage units {StorageUnitIds}: {Message}", string.Join(",", storageUnitIds), ex.Message);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Builds one dictionary of template fields per requested box and renders all of them into
        /// a PDF from the NH_Template.docx template. Null request fields become empty strings, so
        /// every dictionary carries all five keys. The caller gets the bytes, or null when the
        /// helper returns null or anything throws, so the two failures look the same to it.
        /// </summary>
        public async Task<byte[]> PrintDocumentBox(UserClaims userClaims, List<DocumentBoxRequest> request)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                List<Dictionary<string, string>> documentBoxesData = new List<Dictionary<string, string>>();
                foreach (DocumentBoxRequest rq in request)
                {
                    documentBoxesData.Add( new Dictionary<string, string>
                    {
                        {"tennhomtailieu", rq.NameDocumentCategory ?? ""},
                        {"hopso", rq.Number ?? ""},
                        {"khoanam", rq.Term ?? ""},
                        {"tenphong", rq.ArchivalFondName ?? ""},
                        {"dvbq", rq.StorageUnitNumber ?? ""}
                    });
                }

                // The template name and the arguments 1, true and 2 are passed to the report
                // helper exactly as written here.
                var pdfBytes = await _devExpressReportHelper.GeneratePdfFromTemplateAsync("NH_Template.docx", documentBoxesData, 1, true, 2);
                if (pdfBytes == null)
                {
                    def.meta = new Meta(500, "Lỗi khi tạo PDF");
                    return null;
                }
                return pdfBytes;
            }
            catch (Exception ex)
            {
                // The log lists every DocumentBoxIds entry across all requests. A request whose
                // list is null counts as an empty list, so string.Join receives a flat sequence of
                // ids.
                Log.Error("Lỗi khi in document boxes {DocumentBoxIds}: {Message}", string.Join(",", request.SelectMany(rq => rq.DocumentBoxIds ?? new List<Guid>())), ex.Message);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return null;
        }
    }
}

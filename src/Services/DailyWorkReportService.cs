/*
 * Serves daily work reports and their line items: a filtered and paged listing, a single lookup, a
 * save that replaces all items, a soft delete, and an export of each report to an Excel workbook
 * built from a template. Reads and writes are scoped by the caller's claims: role level 1 reaches
 * reports of any company, and other callers reach only reports whose CompanyId equals their own.
 * The CRUD methods catch their exceptions and return a DefaultResponse whose meta carries the
 * status and message, while ExportExcel lets its exceptions propagate. Saves and deletes stage
 * changes on the report and item repositories and persist them through the shared unit of work's
 * CommitChangesAsync. ExportExcel writes every cell through the two SetCellValue overloads, which
 * choose a numeric, date or text value from the runtime type.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Org.BouncyCastle.Utilities.Collections;
using Serilog;
using System.Linq.Dynamic.Core;
using System.Web;

namespace ALSAVAN.Ocr.Api.Services
{
    public class DailyWorkReportService : IDailyWorkReportService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDailyWorkReportRepository _reportRepo;
        private readonly IDailyWorkReportItemRepository _itemRepo;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _hostingEnvironment;
        private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
        private readonly Dictionary<long, string> _userNameCache = new();

        public DailyWorkReportService(IUnitOfWork unitOfWork, IDailyWorkReportRepository reportRepo, IDailyWorkReportItemRepository itemRepo, IHttpContextAccessor contextAccessor, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.AspNetCore.Hosting.IWebHostEnvironment hostingEnvironment, System.Net.Http.IHttpClientFactory httpClientFactory)
        {
            _unitOfWork = unitOfWork;
            _reportRepo = reportRepo;
            _itemRepo = itemRepo;
            _contextAccessor = contextAccessor;
            _configuration = configuration;
            _hostingEnvironment = hostingEnvironment;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Loads every report in the caller's scope and all of their items into memory and builds
        /// DTOs. Only then does it apply the client's Dynamic LINQ filter, ordering, paging and
        /// projection to that in-memory list. A null paging argument throws a 400 CommonException,
        /// which the catch turns into a 500 meta with the same message, and def.data is left unset.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging)
        {
            var def = new DefaultResponse();
            try
            {
                if (paging != null)
                {
                    var rsp = new List<DailyWorkReportDto>();
                    def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");

                    var dataQuery = _reportRepo.All()
                        .Where(p => user.roleLevel == 1 ? user.roleLevel == 1 : p.CompanyId == user.companyId);

                    if (paging.query != null)
                    {
                        paging.query = HttpUtility.UrlDecode(paging.query);
                    }

                    var reportIds = await dataQuery.Select(a => a.Id).ToListAsync();

                    var allItems = await _itemRepo.All()
                        .Where(i => reportIds.Contains((int)i.ReportId))
                        .ToListAsync();

                    // Grouping by report id lets each DTO below get its items with a dictionary
                    // lookup; a report with no items gets an empty list.
                    var itemsLookup = allItems
                        .GroupBy(i => i.ReportId)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    var dataList = await dataQuery.ToListAsync();

                    foreach (var a in dataList)
                    {

                        rsp.Add(new DailyWorkReportDto
                        {
                            Id = a.Id,
                            ReportDate = a.ReportDate,
                            TeamLeadId = a.TeamLeadId,
                            Note = a.Note,
                            Items = itemsLookup.ContainsKey(a.Id)
                                ? itemsLookup[a.Id]
                                : new List<DailyWorkReportItem>()
                        });
                    }

                    // System.Linq.Dynamic.Core evaluates the predicate string against
                    // DailyWorkReportDto properties; without a query, "1=1" keeps every row.
                    var filteredData = rsp.AsQueryable().Where(paging.query ?? "1=1");
                    // metadata holds the match count taken before ordering and paging, so clients
                    // can work out the number of pages.
                    def.metadata = filteredData.Count();

                    // With page_size 10 and page 3, Skip((3-1)*10) drops 20 rows and Take keeps
                    // rows 21 to 30. A page_size of zero or less returns all matches, only sorted.
                    // Without order_by, the highest Id comes first.
                    if (paging.page_size > 0)
                    {
                        if (paging.order_by != null)
                        {
                            filteredData = filteredData.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                        }
                        else
                        {
                            filteredData = filteredData.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                        }
                    }
                    else
                    {
                        if (paging.order_by != null)
                        {
                            filteredData = filteredData.OrderBy(paging.order_by);
                        }
                        else
                        {
                            filteredData = filteredData.OrderBy("Id desc");
                        }
                    }

                    if (!string.IsNullOrEmpty(paging.select))
                    {
                        // A select of "Id,Note" becomes "new(Id,Note)", so Dynamic LINQ projects
                        // each row to an anonymous object with just those members and returns them
                        // as a dynamic list.
                        paging.select = "new(" + paging.select + ")";
                        paging.select = HttpUtility.UrlDecode(paging.select);
                        def.data = await Task.Run(() => ((IQueryable)filteredData).Select(paging.select).ToDynamicList());
                    }
                    else
                    {
                        def.data = await Task.Run(() => filteredData.ToList());
                    }
                }
                else
                {
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, (int)StatusCodes.Status400BadRequest);
                }
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Returns one report with its items as a DailyWorkReportDto, using the same company
        /// scoping as the list. A missing or out-of-scope id throws a 404 CommonException, which
        /// the catch reports as a 500 meta with the message. The unit of work is committed whether
        /// or not the lookup succeeded.
        /// </summary>
        public async Task<DefaultResponse> GetById(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");

                // One query applies both the id and the company scope, so an out-of-scope report
                // looks the same as a missing one.
                var report = await _reportRepo.All()
                    .Where(x => x.Id == id && (userClaims.roleLevel == 1 ? true : x.CompanyId == userClaims.companyId))
                    .FirstOrDefaultAsync();
                if (report == null)
                {
                    throw new CommonException("Không tìm thấy bản ghi", (int)StatusCodes.Status404NotFound);
                }

                // AsNoTracking loads the items read-only, because they are only copied into the
                // response.
                var items = await _itemRepo.All()
                    .Where(i => i.ReportId == report.Id)
                    .AsNoTracking()
                    .ToListAsync();

                var dto = new DailyWorkReportDto
                {
                    Id = report.Id,
                    ReportDate = report.ReportDate,
                    TeamLeadId = report.TeamLeadId,
                    Note = report.Note,
                    Items = items
                };

                def.data = dto;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
                Log.Error("DELETE DailyWorkReport error: {Message}", ex.Message);
            }
            await _unitOfWork.CommitChangesAsync();
            return def;
        }

        /// <summary>
        /// Creates a report when request.Id is 0, otherwise updates it, and in the same call
        /// replaces all of its items with request.Items. On update, the creation audit fields,
        /// status and company are copied from the stored row, so a request cannot change them. On
        /// insert they come from the caller's claims, and the status starts as ACTIVE.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, DailyWorkReportDto request)
        {
            var def = new DefaultResponse();
            try
            {
                // 0. Tạo / Cập nhật bản ghi báo cáo
                bool isNew = request.Id == 0;
                DailyWorkReport entity;

                if (!isNew)
                {
                    var existing = await _reportRepo.GetByKeyAsync(request.Id, trackChanges: true);
                    // For callers below level 1, a report that exists in another company gets the
                    // same 404 as a missing one.
                    if (existing != null && userClaims.roleLevel != 1 && existing.CompanyId != userClaims.companyId)
                    {
                        throw new CommonException("Không tìm thấy bản ghi", (int)StatusCodes.Status404NotFound);
                    }
                    entity = existing ?? new DailyWorkReport();
                }
                else
                {
                    entity = new DailyWorkReport();
                }

                // Cập nhật thông tin chính (date, lead, note)
                entity.ReportDate = request.ReportDate;
                entity.TeamLeadId = request.TeamLeadId;
                entity.Note = request.Note;
                // The update branch runs when a stored row is found for entity.Id and copies that
                // row's creation and tenant fields; otherwise the insert branch runs.
                var cur = await _reportRepo.GetByKeyAsync(entity.Id, trackChanges: true);
                if (cur != null)
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Sửa thông tin thành công!");
                    entity.CreatedAt = cur.CreatedAt;
                    entity.CreatedBy = cur.CreatedBy;
                    entity.CreatedById = cur.CreatedById;
                    entity.Status = cur.Status;
                    // Audit & tenant info
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CompanyId = cur.CompanyId;
                    _reportRepo.Update(entity);
                }
                else
                {
                    def.meta = new Meta(StatusCodes.Status200OK, "Thêm mới thành công!");
                    entity.Status = ApiEnums.EntityStatus.ACTIVE;
                    entity.CreatedById = userClaims.userId;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CompanyId = userClaims.companyId;
                    await _reportRepo.AddAsync(entity);
                    // Committing right after AddAsync lets the database assign entity.Id, which
                    // the items below need as their ReportId.
                    await _unitOfWork.CommitChangesAsync();
                }



                // Thay thế chi tiết (itemOrder/contentOrder sẽ được set bởi client)
                var oldItemsList = _itemRepo.All(false).Where(i => i.ReportId == entity.Id).ToList();

                // Xóa: delete all previous items first
                if (oldItemsList.Any())
                {
                    _itemRepo.DeleteRange(oldItemsList);
                }

                // Thêm: insert new items (if any) as new rows — always insert request.Items if provided
                if (request.Items != null && request.Items.Count > 0)
                {
                    foreach (var it in request.Items)
                    {
                        // Always create as new entities to avoid re-using ids that may have been deleted
                        it.Id = 0;
                        it.ReportId = entity.Id;
                        it.Status = ApiEnums.EntityStatus.ACTIVE;
                        it.CompanyId = entity.CompanyId;
                        // An item keeps a client-supplied CreatedAt and otherwise gets the current
                        // UTC time; UpdatedAt is always set to now in UTC.
                        it.CreatedAt = it.CreatedAt == default ? DateTime.UtcNow : it.CreatedAt;
                        it.UpdatedAt = DateTime.UtcNow;
                    }

                    await _itemRepo.AddRangeAsync(request.Items);
                }

                // One commit applies both the deletion of old items and the insertion of new ones;
                // for an update it also persists the report changes.
                await _unitOfWork.CommitChangesAsync();

                // The response echoes the request items, whose Id, ReportId, status and audit
                // fields were filled in above.
                def.data = new DailyWorkReportDto
                {
                    Id = entity.Id,
                    ReportDate = entity.ReportDate,
                    TeamLeadId = entity.TeamLeadId,
                    Note = entity.Note,
                    Items = request.Items ?? new List<DailyWorkReportItem>()
                };
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Removes a report's items with DeleteRange, but keeps the report row: it is marked
        /// TEMPORARY_DELETE and its update audit fields are set. Missing or out-of-scope ids throw
        /// a 404 CommonException, which the catch turns into a 500 meta carrying that message.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(StatusCodes.Status200OK, "Thành công!");

                var entity = await _reportRepo.GetByKeyAsync(id, trackChanges: true);
                if (entity == null || (userClaims.roleLevel != 1 && entity.CompanyId != userClaims.companyId))
                {
                    throw new CommonException("Không tìm thấy bản ghi để xóa", (int)StatusCodes.Status404NotFound);
                }

                var oldItems = _itemRepo.All(false).Where(i => i.ReportId == entity.Id).ToList();
                if (oldItems.Any())
                {
                    _itemRepo.DeleteRange(oldItems);
                }

                // Audit & soft-delete
                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.Status = ApiEnums.EntityStatus.TEMPORARY_DELETE;

                _reportRepo.Update(entity);
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception ex)
            {
                def.meta = new Meta(StatusCodes.Status500InternalServerError, ex.Message);
                Log.Error("DELETE DailyWorkReport error: {Message}", ex.Message);
            }
            await _unitOfWork.CommitChangesAsync();
            return def;
        }

        /// <summary>
        /// Builds one .xlsx file per requested id from the template and returns them as byte arrays
        /// in the order of request.Ids. Ids that are zero or negative, missing, or outside the
        /// caller's company are skipped, so the list can be shorter than the ids and positions do
        /// not map back to ids. Names for the team lead and reporters come from request.ListUser;
        /// an id with no entry or a blank name is printed as its number.
        /// </summary>
        public async Task<List<byte[]>> ExportExcel(UserClaims userClaims, DailyWorkReportExcelRequest request)
        {
            // Load template from app templates folder
            var folderName = _configuration["AppSettings:templates"] ?? "/templates";
            var webRootPath = _hostingEnvironment.WebRootPath;
            // Leading slashes are trimmed because Path.Combine treats a rooted segment such as
            // "/templates" as a new root and would discard the web root path.
            var templatePath = Path.Combine(webRootPath, folderName.TrimStart('/', '\\'), "Template-bao-cao-hang-ngay.xlsx");
            if (!File.Exists(templatePath))
            {
                throw new CommonException($"Không tìm thấy template: {templatePath}", 404);
            }

            var resultFiles = new List<byte[]>();

            var ids = request.Ids ?? new List<int>();
            var listUser = request.ListUser ?? new List<DailyWorkReportIdNameUser>();

            // ToDictionary throws ArgumentException if ListUser contains the same Id twice.
            var userDictionary = listUser.ToDictionary(u => u.Id, u => u.FullName ?? "");

            foreach (var id in ids)
            {
                if (id <= 0) continue;

                // The template is reopened for each id, so every workbook starts from an
                // unmodified copy. FileShare.ReadWrite lets the read succeed while other handles
                // to the file are open.
                using (FileStream fs = new FileStream(templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(fs, false);
                    var sheet = workbook.GetSheetAt(0);

                    var report = await _reportRepo.All()
                        .Where(r => r.Id == id && (userClaims.roleLevel == 1 ? true : r.CompanyId == userClaims.companyId))
                        .FirstOrDefaultAsync();

                    if (report == null) continue;

                    // The sort by ItemOrder then ContentOrder matters beyond row order: GroupBy
                    // keeps first-appearance order, so reporters appear in the order of their
                    // first item.
                    var items = await _itemRepo.All()
                        .Where(i => i.ReportId == report.Id)
                        .OrderBy(i => i.ItemOrder)
                        .ThenBy(i => i.ContentOrder)
                        .ToListAsync();

                    string teamLeadName = userDictionary.TryGetValue(report.TeamLeadId, out var tName) && !string.IsNullOrWhiteSpace(tName) ? tName : report.TeamLeadId.ToString();

                    // Indexes are zero-based: (2,1) is cell B3 for the date and (2,3) is D3 for
                    // the team lead. Reporter blocks start at row index 4, the fifth sheet row.
                    SetCellValue(sheet, 2, 1, $"Ngày báo cáo: {report.ReportDate:dd/MM/yyyy}");
                    SetCellValue(sheet, 2, 3, teamLeadName ?? "");
                    int startRow = 4;
                    int currentRow = startRow;

                    var styleRow = sheet.GetRow(startRow) ?? sheet.CreateRow(startRow);
                    var styles = new List<ICellStyle>();
                    for (int c = 0; c < 6; c++) styles.Add(styleRow.GetCell(c)?.CellStyle);

                    // Styles are created once per workbook and shared by many cells, because each
                    // CreateCellStyle call adds an entry to the workbook's style table.
                    var borderStyle = workbook.CreateCellStyle();
                    borderStyle.BorderTop = BorderStyle.Thin;
                    borderStyle.BorderBottom = BorderStyle.Thin;
                    borderStyle.BorderLeft = BorderStyle.Thin;
                    borderStyle.BorderRight = BorderStyle.Thin;
                    borderStyle.VerticalAlignment = VerticalAlignment.Center;
                    borderStyle.Alignment = HorizontalAlignment.Center;

                    var borderNormalStyle = workbook.CreateCellStyle();
                    borderNormalStyle.CloneStyleFrom(borderStyle);
                    var fontNormal = workbook.CreateFont();
                    fontNormal.IsBold = false;
                    borderNormalStyle.SetFont(fontNormal);

                    var borderBoldStyle = workbook.CreateCellStyle();
                    borderBoldStyle.CloneStyleFrom(borderStyle);
                    var fontBold = workbook.CreateFont();
                    fontBold.IsBold = true;
                    borderBoldStyle.SetFont(fontBold);

                    var BoldStyle = workbook.CreateCellStyle();
                    BoldStyle.SetFont(fontBold);
                    BoldStyle.Alignment = HorizontalAlignment.Center;

                    var borderLeftAlignStyle = workbook.CreateCellStyle();
                    borderLeftAlignStyle.CloneStyleFrom(borderNormalStyle);
                    borderLeftAlignStyle.Alignment = HorizontalAlignment.Left;

                    // Each reporter gets a block: a numbered header with a merged name cell, a
                    // column heading row, one row per item, a note row, and then one empty row.
                    var itemsByReporter = items.GroupBy(i => i.ReporterId).ToList();
                    foreach (var reporterGroup in itemsByReporter)
                    {
                        long reporterId = reporterGroup.Key;
                        string reporterName = userDictionary.TryGetValue(reporterId, out var rName) && !string.IsNullOrWhiteSpace(rName) ? rName : reporterId.ToString();

                        var headerRow = sheet.GetRow(currentRow) ?? sheet.CreateRow(currentRow);
                        // IndexOf finds the group's position in the list, so blocks are numbered
                        // 1, 2, 3 in output order.
                        SetCellValue(headerRow, 0, (itemsByReporter.IndexOf(reporterGroup) + 1).ToString());
                        SetCellValue(headerRow, 1, $"Người báo cáo: {reporterName}");
                        for (int c = 2; c <= 5; c++)
                        {
                            SetCellValue(headerRow, c, "");
                        }

                        // Columns B to F of the header row are merged into one cell that holds the
                        // reporter name; the blank values written just before make sure those
                        // cells exist.
                        sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(currentRow, currentRow, 1, 5));

                        for (int c = 0; c <= 5; c++)
                        {
                            var cell = headerRow.GetCell(c) ?? headerRow.CreateCell(c);
                            if (c == 1)
                            {
                                var leftAlignStyle = workbook.CreateCellStyle();
                                leftAlignStyle.SetFont(fontBold);
                                leftAlignStyle.Alignment = HorizontalAlignment.Left;
                                cell.CellStyle = leftAlignStyle;
                            }
                            else cell.CellStyle = BoldStyle;
                        }
                        currentRow++;

                        var tableHeaderRow = sheet.GetRow(currentRow) ?? sheet.CreateRow(currentRow);
                        SetCellValue(tableHeaderRow, 0, "STT");
                        SetCellValue(tableHeaderRow, 1, "Nội dung công việc");
                        SetCellValue(tableHeaderRow, 2, "Đơn vị tính");
                        SetCellValue(tableHeaderRow, 3, "Khối lượng");
                        SetCellValue(tableHeaderRow, 4, "Hạng mục");
                        for (int c = 0; c < 5; c++)
                        {
                            var cell = tableHeaderRow.GetCell(c) ?? tableHeaderRow.CreateCell(c);
                            cell.CellStyle = borderBoldStyle;
                        }
                        currentRow++;

                        foreach (var it in reporterGroup)
                        {
                            var row = sheet.GetRow(currentRow) ?? sheet.CreateRow(currentRow);
                            // Item rows show ContentOrder as their STT number. The category column
                            // maps Type 1 and 2 to the two labels and leaves any other value
                            // blank.
                            SetCellValue(row, 0, it.ContentOrder);
                            SetCellValue(row, 1, it.Content);
                            SetCellValue(row, 2, it.Unit);
                            SetCellValue(row, 3, it.Quantity);
                            SetCellValue(row, 4, it.Type == 1 ? "Số hóa" : it.Type == 2 ? "Chỉnh lý" : "");

                            for (int c = 0; c < 5; c++)
                            {
                                var cell = row.GetCell(c) ?? row.CreateCell(c);
                                if (c == 1)
                                {
                                    cell.CellStyle = borderLeftAlignStyle;
                                }
                                else
                                {
                                    cell.CellStyle = borderNormalStyle;
                                }
                            }
                            currentRow++;
                        }

                        // Only the first non-blank note among the reporter's items is printed; a
                        // group with no note gets an empty note cell.
                        var notes = reporterGroup.Where(x => !string.IsNullOrWhiteSpace(x.Note)).Select(x => x.Note).FirstOrDefault();
                        var noteRow = sheet.GetRow(currentRow) ?? sheet.CreateRow(currentRow);
                        SetCellValue(noteRow, 0, "Ghi chú:");
                        SetCellValue(noteRow, 1, notes);
                        for (int c = 2; c <= 5; c++)
                        {
                            SetCellValue(noteRow, c, "");
                        }
                        sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(currentRow, currentRow, 1, 5));
                        currentRow++;

                        // The second increment leaves one blank row between reporter blocks.
                        currentRow++;
                    }

                    using (var ms = new MemoryStream())
                    {
                        // The workbook is written to memory, and only its bytes are kept in the
                        // result list.
                        workbook.Write(ms, false);
                        resultFiles.Add(ms.ToArray());
                    }
                }
            }

            return resultFiles;
        }

        /// <summary>
        /// Creates the row when the template lacks it, then hands off to the row overload.
        /// </summary>
        private static void SetCellValue(ISheet sheet, int rowIndex, int colIndex, object value)
        {
            var row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
            SetCellValue(row, colIndex, value);
        }

        /// <summary>
        /// Sets the cell value by runtime type, creating the cell first if it is missing. Null
        /// becomes an empty string, int and long are widened to double because Excel stores all
        /// numbers as doubles, and DateTime is stored as a date value. Anything else, such as
        /// decimal, is written as its ToString text.
        /// </summary>
        private static void SetCellValue(IRow row, int colIndex, object value)
        {
            var cell = row.GetCell(colIndex) ?? row.CreateCell(colIndex);

            switch (value)
            {
                case null:
                    cell.SetCellValue(string.Empty);
                    break;
                case int i:
                    cell.SetCellValue((double)i);
                    break;
                case long l:
                    cell.SetCellValue((double)l);
                    break;
                case double d:
                    cell.SetCellValue(d);
                    break;
                case DateTime dt:
                    cell.SetCellValue(dt);
                    break;
                default:
                    cell.SetCellValue(value.ToString());
                    break;
            }
        }

        /// <summary>
        /// Looks up a user's full name from the API configured at AppSettings:baseApi and forwards
        /// the caller's own Authorization token. Returns null when baseApi is unset or the name is
        /// blank. A non-success response, a network error and invalid JSON all surface as a 404
        /// CommonException, because the catch rethrows every exception in that form.
        /// </summary>
        private async Task<string?> TryGetUserName(long userId)
        {
            try
            {
                var baseApi = _configuration?["AppSettings:baseApi"]?.TrimEnd('/');
                if (string.IsNullOrWhiteSpace(baseApi))
                {
                    return null;
                }
                var client = _httpClientFactory.CreateClient();


                var tokenHeader = _contextAccessor?.HttpContext?.Request?.Headers["Authorization"].ToString();

                if (!string.IsNullOrWhiteSpace(tokenHeader))
                {
                    // The header is accepted with or without the "Bearer " prefix (matched
                    // case-insensitively) and is always sent with the Bearer scheme.
                    var token = tokenHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                        ? tokenHeader.Substring("Bearer ".Length)
                        : tokenHeader;
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                var url = $"{baseApi}/api/cms/User/infoUser/{userId}";
                var resp = await client.GetAsync(url);
                if (!resp.IsSuccessStatusCode) { throw new CommonException("Không lấy được thông tin người dùng", 404); }
                var json = await resp.Content.ReadAsStringAsync();
                var jo = Newtonsoft.Json.Linq.JObject.Parse(json);
                // Both the camelCase and the PascalCase property name under data are accepted.
                var fullName = jo["data"]?["fullName"]?.ToString() ?? jo["data"]?["FullName"]?.ToString();
                return string.IsNullOrWhiteSpace(fullName) ? null : fullName;
            }
            catch
            {
                throw new CommonException("Không lấy được thông tin người dùng", 404);
            }
        }
    }
}

/*
 * Builds the labor report Excel export and holds small helpers for the same service. ExportExcel
 * parses the date strings into a FilteredPaginationWithDate and fetches the report rows through
 * GetByPage. It then hands the resulting LaborReport list to ExportExcelReportRenderingExcel,
 * which fills a copy of the BCNC.xlsx template in memory and returns it as a MemoryStream. The
 * three public query members only forward to methods of the same partial class. The private
 * helpers compute net work hours, build slash-separated folder paths from Archive parent links,
 * test subject names against keyword groups and format time values as HH:mm.
 */
using AutoMapper;
using System;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.Enums;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using ALSAVAN.Ocr.Api.Models.Data;
using NPOI.SS.Formula.Functions;
using NPOI.HSSF.Record;
using Microsoft.Extensions.Logging;
using NPOI.SS.Formula;
using Microsoft.AspNetCore.Hosting;
using NPOI.OpenXmlFormats.Dml.Chart;
using Microsoft.AspNetCore.Authorization;

namespace ALSAVAN.Ocr.Api.Services
{

    public partial class LaborReportService : ILaborReportService
    {
        /// <summary>
        /// Dependencies set once by the constructor; in this part, _configuration and
        /// _hostingEnvironment locate the template and _logger records progress and errors.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDocumentRepository _documentRepo;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly IArchiveRepository _archivesRepo;
        private readonly IAttendanceRepository _attendanceRepo;
        private readonly IAttendanceItemRepository _attendanceItemRepo;
        private readonly IUnitPriceItemRepository _unitPriceItemRepo;
        private readonly ILogger<LaborReportService> _logger;
        private IWebHostEnvironment _hostingEnvironment;

        /// <summary>
        /// Stores each injected dependency exactly as given, with no validation, so a null
        /// dependency only shows up when a member first uses it.
        /// </summary>
        public LaborReportService(IMapper mapper
            , IUnitOfWork unitOfWork
            , IDocumentRepository documentRepo
            , IHttpContextAccessor contextAccessor
            , IConfiguration configuration
            , IArchiveRepository archivesRepo
            , ILogger<LaborReportService> logger
            , IWebHostEnvironment hostingEnvironment
            , IAttendanceItemRepository attendanceItemRepo
            , IAttendanceRepository attendanceRepo
            , IUnitPriceItemRepository unitPriceItemRepo)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _documentRepo = documentRepo;
            _contextAccessor = contextAccessor;
            _configuration = configuration;
            _archivesRepo = archivesRepo;
            _logger = logger;
            _hostingEnvironment = hostingEnvironment;
            _attendanceItemRepo = attendanceItemRepo;
            _attendanceRepo = attendanceRepo;
            _unitPriceItemRepo = unitPriceItemRepo;
        }


        // The working bodies of these jobs stand in LaborReportService.PaginatedReport, .FixedDocuments and .ManagementReport under
        // other names.
        public Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPaginationWithDate paging, int? userId = null, int? archiveType = null) => GetPaginatedLaborReport(userClaims, paging, userId, archiveType);
        public Task<DefaultResponse> GetDocumentCheckedResult(DocumentCheckedResultRequest request, UserClaims userClaims) => GetFixedDocuments(request, userClaims);
        /// <summary>
        /// The arguments are forwarded in the opposite order from the public signature: claims
        /// first, then the request.
        /// </summary>
        public Task<DefaultResponse> GetLaborReport(GetLaborReport request, UserClaims userClaims) => GetLaborManagementReport(userClaims, request);

        #region CalculateWorkHours
        /// <summary>
        /// Returns end minus start in hours, less the lunch break, never below zero; a missing
        /// start or end gives 0 and a null break counts as 0. Example: 08:00 to 17:30 with a 1.5
        /// break gives 9.5 − 1.5 = 8. An end earlier than the start, such as 22:00 to 06:00, gives
        /// −8 hours and is clamped to 0.
        /// </summary>
        private double CalculateWorkHours(TimeSpan? hourStart, TimeSpan? hourEnd, double? lunchBreak)
        {
            if (hourStart.HasValue && hourEnd.HasValue)
            {
                var totalHours = (hourEnd.Value - hourStart.Value).TotalHours;
                var breakHours = lunchBreak.GetValueOrDefault();
                return Math.Max(0, totalHours - breakHours);
            }
            return 0;
        }
        #endregion

        #region GetPathS3
        /// <summary>
        /// Walks ParentId links upward and prepends each ancestor's name, so every segment ends
        /// with a slash. Example: Id 1 "A" with no parent and Id 2 "B" with parent 1 give "A/B/"
        /// for id 2. An id not in the list returns "", which cuts the path off at that level. The
        /// parent links must not form a cycle, because the recursion has no depth limit.
        /// </summary>
        private string GetPathS3(List<Archive> archives, int parentId)
        {
            var archive = archives.FirstOrDefault(x => x.Id == parentId);
            if (archive != null)
            {
                var parentPath = archive.ParentId.HasValue ? GetPathS3(archives, archive.ParentId.Value) : "";
                return $"{parentPath}{archive.Name}/";
            }
            return "";
        }
        #endregion

        #region IsValidArchiveType
        /// <summary>
        /// Kiểm tra subject có thuộc loại hồ sơ gốc không (hồ sơ nhân sự, hồ sơ tài chính, pháp lý, đầu tư, dự án)
        /// </summary>
        private bool IsValidArchiveType(string? subjectName)
        {
            // Null or empty subjects return false before anything is logged.
            if (string.IsNullOrEmpty(subjectName))
                return false;
            
            // Danh sách các từ khóa cho loại hồ sơ gốc
            var hoSoNhanSuKeywords = new[] { "Nhân sự" };
            // Most groups list both an accented and an unaccented spelling, but the personnel
            // group has only the accented form. Because the match is ordinal, "nhan su" does not
            // match, and neither does the same text stored in decomposed Unicode form.
            var hoSoTaiChinhKeywords = new[] { "tài chính", "tai chinh" };
            var hoSoPhapLyKeywords = new[] { "pháp lý", "phap ly" };
            var hoSoDauTuKeywords = new[] { "đầu tư", "dau tu" };
            var hoSoDuAnKeywords = new[] { "dự án", "du an" };
            
            // Kiểm tra có chứa từ khóa của hồ sơ gốc không
            var containsHoSoNhanSu = hoSoNhanSuKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoTaiChinh = hoSoTaiChinhKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoPhapLy = hoSoPhapLyKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoDauTu = hoSoDauTuKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            var containsHoSoDuAn = hoSoDuAnKeywords.Any(k => ContainsIgnoreCase(subjectName, k));
            
            // Logs at Information level on every call and includes the subject text, so log volume
            // grows with the number of subjects checked.
            _logger.LogInformation($"IsValidArchiveType: Checking subject '{subjectName}' - Hồ sơ nhân sự: {containsHoSoNhanSu}, Tài chính: {containsHoSoTaiChinh}, Pháp lý: {containsHoSoPhapLy}, Đầu tư: {containsHoSoDauTu}, Dự án: {containsHoSoDuAn}");
            
            // All five groups are evaluated before this point so the log line can report each
            // result; a match in any one group is enough.
            return containsHoSoNhanSu || containsHoSoTaiChinh || containsHoSoPhapLy || containsHoSoDauTu || containsHoSoDuAn;
        }
        
        /// <summary>
        /// Kiểm tra có chứa từ khóa không (ignore case)
        /// </summary>
        private bool ContainsIgnoreCase(string text, string keyword)
        {
            // Without this guard an empty keyword would match everything, since IndexOf with an
            // empty string returns 0.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(keyword))
                return false;
            
            // Ordinal ignore-case compares character by character without culture rules, so
            // accents must match exactly and only letter case is folded.
            return text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        #endregion

        /// <summary>
        /// Never throws to the caller: any failure is logged and the stream built so far is
        /// returned, which may be empty.
        /// </summary>
        public async Task<MemoryStream> ExportExcel(UserClaims? userClaims, string dateStart, string dateEnd, int? userId = null, int? archiveType = null)
        {
            // Stays the returned value when anything below throws, for example when the template
            // file cannot be opened.
            MemoryStream ms = new MemoryStream();
            try
            {
                string fileNameWithExtension = "BCNC.xlsx";
                string folderName = _configuration["AppSettings:templates"];
                string webRootPath = _hostingEnvironment.WebRootPath;
                // Plain concatenation, so the configured folder value must carry its own leading
                // separator. Example: "/app/wwwroot" + "/templates/" gives
                // "/app/wwwroot/templates/", and Path.Combine then adds "BCNC.xlsx".
                string newPath = webRootPath + folderName;
                string fullPath = System.IO.Path.Combine(newPath, fileNameWithExtension);

                // Left empty when fetching fails, so the export still renders with a total of 0
                // and no person rows.
                var reports = new List<LaborReport>();
                // Get data from GetByPage instead of calling database directly
                try
                {
                    _logger.LogInformation($"ExportExcel: Bắt đầu xuất Excel với dateStart: {dateStart}, dateEnd: {dateEnd}, userId: {userId}, archiveType: {archiveType}");
                    
                    // Parse dates with better handling
                    DateTime? startDate = null;
                    DateTime? endDate = null;
                    
                    // The literal text "undefined" is treated like a missing value. A string that
                    // matches neither format also leaves the bound null, silently, so the filter
                    // stays open on that side.
                    if (!string.IsNullOrEmpty(dateStart) && dateStart != "undefined")
                    {
                        // Parse date from format yyyy/MM/dd (e.g. 2026/02/03) - JavaScript toLocaleDateString('en-CA').replace(/-/g,'/')
                        if (DateTime.TryParseExact(dateStart, new[] { "yyyy/MM/dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedStart))
                        {
                            startDate = parsedStart;
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(dateEnd) && dateEnd != "undefined")
                    {
                        // Parse date from format yyyy/MM/dd (e.g. 2026/02/03) - JavaScript toLocaleDateString('en-CA').replace(/-/g,'/')
                        if (DateTime.TryParseExact(dateEnd, new[] { "yyyy/MM/dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedEnd))
                        {
                            endDate = parsedEnd;
                        }
                    }
                    
                    var paging = new FilteredPaginationWithDate
                    {
                        dateStart = startDate, // GetByPage sẽ tự xử lý start of day cho DateStart
                        dateEnd = endDate     // GetByPage sẽ tự xử lý end of day cho DateEnd
                    };
                    
                    _logger.LogInformation($"ExportExcel: Paging object - dateStart: {paging.dateStart}, dateEnd: {paging.dateEnd}, userId: {userId}, archiveType: {archiveType}");
                    
                    // userClaims may be null here, and it is passed on as is.
                    var response = await GetByPage(userClaims, paging, userId, archiveType);
                    
                    // Uses reflection to read a Count property when the data object has one, and
                    // logs "null" otherwise.
                    _logger.LogInformation($"ExportExcel: Response từ GetByPage - error_code: {response.meta.error_code}, data count: {response.data?.GetType().GetProperty("Count")?.GetValue(response.data) ?? "null"}");
                    
                    if (response.meta.error_code == 200 && response.data != null)
                    {
                        // The "as" cast means data of any type other than List<LaborReport>
                        // becomes an empty list instead of throwing.
                        reports = response.data as List<LaborReport> ?? new List<LaborReport>();
                        _logger.LogInformation($"ExportExcel: Đã lấy được {reports.Count} labor reports");
                        
                        // Log chi tiết từng report
                        foreach (var report in reports)
                        {
                            // Logs one line per report, so the volume scales with the number of
                            // people in the range.
                            _logger.LogInformation($"ExportExcel: LaborReport - FullName: {report.FullName}, UserId: {report.UserId}, TotalFile: {report.TotalFile}, LaborReportItems count: {report.LaborReportItems?.Count ?? 0}");
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"ExportExcel: GetByPage trả về không thành công - error_code: {response.meta.error_code}, error_message: {response.meta.error_message}");
                    }
                }
                catch (Exception ex)
                {
                    // Fetch errors are swallowed here so that rendering still runs with whatever
                    // reports were collected.
                    _logger.LogError($"Lỗi khi xử lý dữ liệu xuất Excel: {ex.Message}");
                    _logger.LogError($"Stack trace: {ex.StackTrace}");
                }
                _logger.LogInformation($"ExportExcel: Chuẩn bị xuất Excel với {reports.Count} labor reports");
                // Uses sheet 0 with row index 4 as the styled template row. The raw date strings,
                // not the parsed dates, are passed on, so the caption shows them exactly as
                // received.
                ms = ExportExcelReportRenderingExcel(fullPath, 0, 4, reports, dateStart, dateEnd);
            }
            catch (Exception ex)
            {
                // Also receives errors that the renderer rethrows; ms is then still the empty
                // stream created at the start.
                _logger.LogError($"Có lỗi xảy ra khi xuất excel báo cáo nhân công: {ex.Message}");
                _logger.LogError($"Stack trace: {ex.StackTrace}");
            }
            return ms;
        }


        #region FormatTimeToHourMinute
        // Hàm chuyển TimeSpan/DateTime thành chuỗi HH:mm để hiển thị user-friendly
        private string FormatTimeToHourMinute(object? timeValue)
        {
            // Returns null for null input even though the declared return type is a non-nullable
            // string.
            if (timeValue == null)
                return null;

            // Only the Hours and Minutes components are used, so a span of 1 day 02:15 formats as
            // "02:15".
            if (timeValue is TimeSpan timeSpan)
            {
                // TimeSpan -> "22:00"
                return $"{timeSpan.Hours:D2}:{timeSpan.Minutes:D2}";
            }

            if (timeValue is DateTime dateTime)
            {
                // DateTime -> time part -> "22:00"
                return dateTime.ToString("HH:mm");
            }

            // Strings are tried as a TimeSpan first, so "22:00" is read as a time of day.
            // DateTime.TryParse follows the current culture. If neither parse succeeds, the method
            // falls through and returns the original text.
            if (timeValue is string strTime)
            {
                // Thử parse string thành TimeSpan hoặc DateTime
                if (TimeSpan.TryParse(strTime, out var ts))
                {
                    return $"{ts.Hours:D2}:{ts.Minutes:D2}";
                }
                if (DateTime.TryParse(strTime, out var dt))
                {
                    return dt.ToString("HH:mm");
                }
            }

            // Fallback: convert to double (nếu là số giờ thập phân)
            if (timeValue is double || timeValue is float || timeValue is decimal)
            {
                // The fractional part is converted to minutes by truncation, not rounding.
                // Example: 7.75 gives 7 hours and 0.75 × 60 = 45 minutes, so "07:45".
                double hourDouble = Convert.ToDouble(timeValue);
                int hours = (int)hourDouble;
                int minutes = (int)((hourDouble - hours) * 60);
                return $"{hours:D2}:{minutes:D2}";
            }

            // Other types, such as int, are not converted; an int 8 returns "8", not "08:00".
            return timeValue.ToString();
        }
        #endregion

        #region ExportExcelReportRenderingExcel
        /// <summary>
        /// The sheet layout is: an optional date caption in the second row, a total row at
        /// rowStart, then each person followed by their item rows. Example: starting at 4 with two
        /// people holding 2 items and 1 item, the total is at 4, A at 5 with items at 6–7, and B at
        /// 8 with its item at 9.
        /// </summary>
        private MemoryStream ExportExcelReportRenderingExcel(string templatePath, int sheetNumber, int rowStart, List<LaborReport> laborReports, string dateStart, string dateEnd)
        {
            try
            {
                FileStream file = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
                XSSFWorkbook workbook = new XSSFWorkbook(file, false);
                var sheetT = workbook.GetSheetAt(sheetNumber);
                IFormulaEvaluator evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
                var startRow = rowStart;

                if (sheetT != null)
                {
                    var l = laborReports;
                    int totalRow = l.Count;
                    // The columns are name or index, file count, and path.
                    int totalColumn = 3;
                    try
                    {
                        // Only the literal "undefined" suppresses the caption; empty strings still
                        // produce one with blank dates.
                        if (dateStart != "undefined" && dateEnd != "undefined")
                        {
                            // Creating row index 1 replaces whatever the template held there, and
                            // the caption text goes in column B.
                            var rowMerge = (XSSFRow)sheetT.CreateRow(1);
                            for (var i = 0; i < totalColumn; i++)
                            {
                                // Tạo ô mới cho từng cột
                                var cellMerge = rowMerge.CreateCell(i);

                                if (i == 1)
                                {
                                    rowMerge.GetCell(i).SetCellValue($"Từ ngày: {dateStart} - {dateEnd}");
                                }
                            }
                        }

                        // The styles are read from the template row before that row is recreated
                        // below, since recreating it discards the styled cells. The template row
                        // must have cells 0 to 2, otherwise the outer catch logs the error and a
                        // partly filled workbook is still written.
                        List<ICellStyle> cellStyles = new List<ICellStyle>();
                        for (var i = 0; i < totalColumn; i++)
                        {
                            cellStyles.Add(sheetT.GetRow(rowStart).GetCell(i).CellStyle);
                        }
                        XSSFRow row0 = (XSSFRow)sheetT.CreateRow(startRow);
                        for (int j = 0; j < totalColumn; j++)
                        {
                            var cell0 = row0.CreateCell(j);
                            cell0.CellStyle = cellStyles[j];
                            if (j == 0)
                            {
                                row0.GetCell(j).SetCellValue("Tổng");
                            } else if (j == 1)
                            {
                                // The grand total of TotalFile is written as text, while each
                                // person's count below is passed straight to SetCellValue.
                                row0.GetCell(j).SetCellValue(l.Select(x => x.TotalFile).Sum().ToString());
                            }
                            else if (j == 2) 
                            {
                                row0.GetCell(j).SetCellValue("");
                            }
                        }
                        startRow += 1;

                        for (var k = 0; k < l.Count; k++)
                        {
                            // Each person is wrapped separately, so one bad report is logged and
                            // skipped while the rows already created for it remain.
                            try
                            {
                                XSSFRow row = (XSSFRow)sheetT.CreateRow(startRow);

                                for (int j = 0; j < totalColumn; j++)
                                {
                                    var cell1 = row.CreateCell(j);
                                    // Every cell gets its own newly created style and bold font,
                                    // centered with thin borders, instead of sharing one style.
                                    var cellstyle1 = workbook.CreateCellStyle();
                                    cellstyle1.Alignment = HorizontalAlignment.Center;
                                    cellstyle1.BorderBottom = BorderStyle.Thin;
                                    cellstyle1.BorderLeft = BorderStyle.Thin;
                                    cellstyle1.BorderRight = BorderStyle.Thin;
                                    cellstyle1.BorderTop = BorderStyle.Thin;
                                    var boldFont = workbook.CreateFont();
                                    boldFont.IsBold = true;
                                    cellstyle1.SetFont(boldFont);
                                    cell1.CellStyle = cellstyle1;
                                    if (j == 0)
                                    {
                                        cell1.SetCellValue(l[k].FullName);
                                    } else if (j == 1)
                                    {
                                        cell1.SetCellValue(l[k].TotalFile);
                                    } else if (j == 2)
                                    {
                                        cell1.SetCellValue("");
                                    }
                                }
                                startRow += 1;
                                if (l[k].LaborReportItems != null)
                                {
                                    var laborReportItems = l[k].LaborReportItems;
                                    for (var i = 0; i < laborReportItems.Count(); i++)
                                    {
                                        XSSFRow row1 = (XSSFRow)sheetT.CreateRow(startRow);

                                        for (int j = 0; j < totalColumn; j++)
                                        {
                                            var cell1 = row1.CreateCell(j);
                                            var cellstyle1 = workbook.CreateCellStyle();
                                            cellstyle1.Alignment = HorizontalAlignment.Center;
                                            cellstyle1.BorderBottom = BorderStyle.Thin;
                                            cellstyle1.BorderLeft = BorderStyle.Thin;
                                            cellstyle1.BorderRight = BorderStyle.Thin;
                                            cellstyle1.BorderTop = BorderStyle.Thin;
                                            cell1.CellStyle = cellstyle1;
                                            if (j == 0)
                                            {
                                                // Items are numbered from 1 within each person, not
                                                // across the whole sheet.
                                                cell1.SetCellValue((i + 1).ToString());
                                            }
                                            else if (j == 1)
                                            {
                                                cell1.SetCellValue(laborReportItems[i].QtyFile.ToString());
                                            }
                                            else if (j == 2)
                                            {
                                                // The style object belongs to this one cell, so
                                                // switching to left alignment affects only the path
                                                // column.
                                                cellstyle1.Alignment = HorizontalAlignment.Left; // Căn trái cho cột "Đường dẫn"
                                                cell1.CellStyle = cellstyle1;
                                                cell1.SetCellValue(laborReportItems[i].Path);
                                            }
                                        }
                                        startRow += 1;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.LogError($"Exception:" + e.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError($"Exception:" + e.Message);
                    }
                }
                // Marks the sheet so that Excel recalculates any formulas in the template when the
                // file is opened.
                sheetT.ForceFormulaRecalculation = true;
                MemoryStream ms = new MemoryStream();
                // leaveOpen is true so the stream is still usable after the workbook writes into
                // it and can be returned.
                workbook.Write(ms, true);
                return ms;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Có lỗi xảy ra khi xuất excel báo cáo nhân công: {ex.Message}");
                // Rethrows after logging, so ExportExcel's outer catch receives the error and
                // returns its empty stream.
                throw;
            }
        }
        #endregion
    }
}

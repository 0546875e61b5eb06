/*
 * Reads documents and the lookup data around them. The document queries (GetMinId, Export,
 * ExportLog and Query) each build their filters from the shared Filters state and UserId, and each
 * applies only its own subset of conditions. Query serves the grid: it adds a search term parsed
 * by Filters.Operators, sorts, projects to DocumentDto and pages through DataSourceLoadOptions.
 * Its "start" token calls GetMinId, which caches its result under a key built from every filter it
 * reads. Export and ExportLog materialise rows for export, and ExportLog formats its cells through
 * FormatLogInfo. The remaining methods return dropdown sources and a customer's representative,
 * and publish one OCR queue message.
 */
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Models.DevExtreme;
using ALSAVAN.Ocr.Api.Models.Request;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Models.Queue;
using ALSAVAN.Shared.Queues.Constants;
using ALSAVAN.Shared.Queues.Messages;
using AutoMapper.QueryableExtensions;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Npgsql;
using NPOI.OpenXmlFormats.Dml.Chart;
using Serilog;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Returns the Id of the first document under the current filters and sort order, falling
        /// back to Id when SortField is unset. It is the first row by that order and not
        /// necessarily the smallest Id. It returns 0 when no document matches, and that 0 is cached
        /// like any other result.
        /// </summary>
        public long GetMinId(int userId)
        {
            // The cache key combines the user id with the filters and sort in effect.
            var key = $"document:minid:{userId}:{Filters.IsSupervisor}:{Filters.CustomerId}:{Filters.ProjectId}:{Filters.TypeId}:{Filters.ContainerId}:{Filters.OCRStatus}:{Filters.ExportStatus}:{Filters.FromDate:o}:{Filters.ToDate:o}:{Filters.SortField}:{Filters.IsSortAscending}";

            // A cached value is returned at once. The database query runs only when Get yields
            // null.
            var cache = _cacheService.Get<long?>(key, 5);
            if (cache is not null) return cache.Value;

            // Non-supervisors see only their own undeleted documents; supervisors see only deleted
            // ones. An OCR status passing IsBetween(1, 5), or an export status passing
            // IsBetween(1, 2), filters on that value, while "0" selects rows whose status is null.
            var minId = Database.Document
                .WhereIf(Filters.IsSupervisor == false, x => x.IsDeleted == false)
                .WhereIf(Filters.IsSupervisor == false, x => x.CreatedBy == userId)
                .WhereIf(Filters.IsSupervisor == true, x => x.IsDeleted == true)
                .WhereIf(Filters.CustomerId > 0, x => x.CustomerId == Filters.CustomerId)
                .WhereIf(Filters.ProjectId > 0, x => x.ProjectId == Filters.ProjectId)
                .WhereIf(Filters.TypeId > 0, x => x.TypeId == Filters.TypeId)
                .WhereIf(Filters.ContainerId > 0, x => x.ContainerId == Filters.ContainerId)
                .WhereIf(Filters.OCRStatus.TryInt().IsBetween(1, 5), x => x.OCRStatus == Filters.OCRStatus.TryInt())
                .WhereIf(Filters.OCRStatus == "0", x => x.OCRStatus == null)
                .WhereIf(Filters.ExportStatus.TryInt().IsBetween(1, 2), x => x.ExportStatus == Filters.ExportStatus.TryInt())
                .WhereIf(Filters.ExportStatus == "0", x => x.ExportStatus == null)
                .WhereIf(Filters.FromDate != null, x => x.ScanAt >= Filters.FromDate)
                .WhereIf(Filters.ToDate != null, x => x.ScanAt <= Filters.ToDate)
                .OrderDynamic(Filters.SortField, Filters.IsSortAscending, "Id")
                .Select(x => (long?)x.Id)
                .FirstOrDefault() ?? 0;

            _cacheService.Set(key, minId);
            return minId;
        }

        /// <summary>
        /// Lists containers newest first as Value/Text pairs of Id and barcode. The query is
        /// returned unmaterialised, so it runs only when the caller enumerates it.
        /// </summary>
        public object GetContainerDatasource()
        {
            return Database.Container.OrderByDescending(x => x.Id).Select(x => new
            {
                Value = x.Id,
                Text = x.Barcode
            });
        }

        /// <summary>
        /// Builds export rows from ExportView using the same user scope and the customer, project,
        /// type, container and export-status filters. It does not apply the date or OCR-status
        /// filters.
        /// </summary>
        public List<DocumentExport> Export()
        {
            var types = _service.Type.GetLookup();

            // Status texts come from the first entry in Document.OCRStatusList or ExportStatusList
            // whose Value equals the stored status. Month, Quarter and Year are empty strings when
            // DocDate is null. Quarter rounds month/3 up, so month 5 gives ceiling(1.67) = 2 and
            // month 12 gives 4.
            var data = Database.ExportView
                .WhereIf(Filters.IsSupervisor == false, o => o.IsDeleted == false)
                .WhereIf(Filters.IsSupervisor == false, o => o.CreatedBy == UserId)
                .WhereIf(Filters.IsSupervisor == true, o => o.IsDeleted == true)
                .WhereIf(Filters.CustomerId > 0, x => x.CustomerId == Filters.CustomerId)
                .WhereIf(Filters.ProjectId > 0, x => x.ProjectId == Filters.ProjectId)
                .WhereIf(Filters.TypeId > 0, x => x.TypeId == Filters.TypeId)
                .WhereIf(Filters.ContainerId > 0, x => x.ContainerId == Filters.ContainerId)
                .WhereIf(Filters.ExportStatus.TryInt().IsBetween(1, 2), x => x.ExportStatus == Filters.ExportStatus.TryInt())
                .Select(x => new DocumentExport
                {
                    Id = x.Id,
                    File = x.FileName,
                    Container = x.Container.Barcode,
                    ScanAt = x.ScanAt,
                    OcrAt = x.OcrAt,
                    UpdatedAt = x.OcrAt,
                    OCRStatus = Document.OCRStatusList.First(o => o.Value == x.OCRStatus).Text,
                    ExportStatus = Document.ExportStatusList.First(o => o.Value == x.ExportStatus).Text,

                    ExportAt = x.ExportAt,
                    DocTypeCode = x.DocTypeCode,
                    DocTitle = x.DocTitle,
                    DocNumber = x.DocNumber,

                    SignatureType = x.SignatureType,
                    SignatureOrg = x.SignatureOrg,
                    SignatureName = x.SignatureName,

                    Publisher = x.Publisher,
                    Sender = x.Sender,
                    Receiver = x.Receiver,

                    OrgReview = x.OrgReview,
                    PublisherReview = x.PublisherReview,
                    SenderReview = x.SenderReview,
                    DirectReceiver = x.DirectReceiver,

                    IsSingleSide = x.IsSingleSide,
                    Month = x.DocDate != null ? x.DocDate.Value.Month.ToString() : "",
                    Quarter = x.DocDate != null ? $"{(int)Math.Ceiling((decimal)x.DocDate.Value.Month / 3)}" : "",
                    Year = x.DocDate != null ? $"{x.DocDate.Value.Year}" : "",
                })
                .ToList();

            // IsSingleSideText is filled after ToList, in memory. A value of 1 becomes a check
            // mark and every other value an empty string.
            foreach (var item in data)
            {
                item.IsSingleSideText = item.IsSingleSide == 1 ? "√" : "";
            }

            return data;
        }

        /// <summary>
        /// Builds a numbered activity log per document under the same filters as Export. The
        /// database orders rows by UpdatedAt, and the later steps run in memory.
        /// </summary>
        public List<DocumentLogExport> ExportLog()
        {
            var types = _service.Type.GetLookup();

            // AsEnumerable<dynamic> ends the database query, so the indexed Select numbers rows in
            // memory. STT counts from 1 in UpdatedAt order, and FormatLogInfo calls on the dynamic
            // values bind at run time.
            var data = Database.Document
                .WhereIf(Filters.IsSupervisor == false, o => o.IsDeleted == false)
                .WhereIf(Filters.IsSupervisor == false, o => o.CreatedBy == UserId)
                .WhereIf(Filters.IsSupervisor == true, o => o.IsDeleted == true)
                .WhereIf(Filters.CustomerId > 0, x => x.CustomerId == Filters.CustomerId)
                .WhereIf(Filters.ProjectId > 0, x => x.ProjectId == Filters.ProjectId)
                .WhereIf(Filters.TypeId > 0, x => x.TypeId == Filters.TypeId)
                .WhereIf(Filters.ContainerId > 0, x => x.ContainerId == Filters.ContainerId)
                .WhereIf(Filters.ExportStatus.TryInt().IsBetween(1, 2), x => x.ExportStatus == Filters.ExportStatus.TryInt())
                .Select(doc => new
                {
                    doc.Id,
                    doc.FileName,
                    doc.ScanAt,
                    doc.UserScan,
                    doc.OcrAt,
                    doc.UserOcr,
                    doc.UserOcrBy,
                    doc.UpdatedAt,
                    doc.UpdatedBy,
                    doc.NhapLieu,
                    doc.KiemTraLan1,
                    doc.UserCheckBy1,
                    doc.DateCheck1,
                    doc.KiemTraLan2,
                    doc.UserCheckBy2,
                    doc.DateCheck2,
                }).OrderBy(x => x.UpdatedAt)
                .AsEnumerable<dynamic>()
                .Select((doc, index) => new DocumentLogExport()
                {
                    STT = index + 1,
                    File = doc.FileName ?? "",
                    Scan = FormatLogInfo(doc.UserScan, doc.ScanAt),
                    OCR = FormatLogInfo(doc.UserOcrBy ?? doc.UserOcr?.ToString(), doc.OcrAt),
                    NhapLieu = string.IsNullOrEmpty(doc.UpdatedBy) ? null : FormatLogInfo(doc.UpdatedBy, doc.UpdatedAt),
                    KiemTraLan1 = FormatLogInfo(doc.UserCheckBy1, doc.DateCheck1),
                    KiemTraLan2 = FormatLogInfo(doc.UserCheckBy2, doc.DateCheck2),
                })
                .ToList();

            return data;
        }

        /// <summary>
        /// Joins a user name and a timestamp with " @ ", putting the time as HH:mm and the date as
        /// dd/MM/yyyy on the next line.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string FormatLogInfo(string user, DateTime? dt)
        {
            // string.Join keeps the separator for empty parts. A null dt yields "user @ ", and a
            // null user yields " @ " followed by the time.
            return string.Join(" @ ", [user, dt is null ? "" : $"{dt:HH:mm}{Environment.NewLine}{dt:dd/MM/yyyy}"]);
        }
        /// <summary>
        /// Autocomplete over undeleted file names, limited to 25 in file-name order and returned as
        /// one CRLF-separated string. An empty or whitespace prefix returns the first 25 names.
        /// </summary>
        public string Lookup(string prefixText, int count, string contextKey)
        {
            // The prefix is trimmed and lowercased because the query compares it against
            // lowercased file names.
            var searchTerm = prefixText.Trim().ToLower();
            var data = searchTerm.IsNullOrEmpty()
                 ? Database.Document.Where(x => x.IsDeleted == false).OrderBy(x => x.FileName).Take(25).ToList()
                 : Database.Document.Where(x => x.IsDeleted == false && x.FileName!.ToLower().StartsWith(searchTerm)).OrderBy(x => x.FileName).Take(25).ToList();

            return string.Join("\r\n", data.Select(x => x.FileName));
        }

        /// <summary>
        /// Grid data source: the shared filters first, then an optional search term, then sorting,
        /// projection and paging. The filters are those of GetMinId, except that the date bounds
        /// come before the status checks.
        /// </summary>
        public DataSourceResult Query(DataSourceLoadOptions options)
        {
            var query = Database.Document
                .WhereIf(Filters.IsSupervisor == false, x => x.IsDeleted == false)
                .WhereIf(Filters.IsSupervisor == false, x => x.CreatedBy == UserId)
                .WhereIf(Filters.IsSupervisor == true, x => x.IsDeleted == true)
                .WhereIf(Filters.CustomerId > 0, x => x.CustomerId == Filters.CustomerId)
                .WhereIf(Filters.ProjectId > 0, x => x.ProjectId == Filters.ProjectId)
                .WhereIf(Filters.TypeId > 0, x => x.TypeId == Filters.TypeId)
                .WhereIf(Filters.ContainerId > 0, x => x.ContainerId == Filters.ContainerId)
                .WhereIf(Filters.FromDate != null, x => x.ScanAt >= Filters.FromDate)
                .WhereIf(Filters.ToDate != null, x => x.ScanAt <= Filters.ToDate)
                .WhereIf(Filters.OCRStatus.TryInt().IsBetween(1, 5), x => x.OCRStatus == Filters.OCRStatus.TryInt())
                .WhereIf(Filters.OCRStatus == "0", x => x.OCRStatus == null)
                .WhereIf(Filters.ExportStatus.TryInt().IsBetween(1, 2), x => x.ExportStatus == Filters.ExportStatus.TryInt())
                .WhereIf(Filters.ExportStatus == "0", x => x.ExportStatus == null);

            // The search term is the value at position 0 of the grid filter. The Filters.Operators
            // checks are tried in order, and the first one that yields a non-empty operand s picks
            // the branch; with no match the term is used as a plain substring.
            if (options.Filter.Find<string>(0) is string searchTerm && searchTerm.IsNotNullOrEmpty())
            {
                var o = Filters.Operators;

                if (o.Equals(searchTerm, out var s) && s.IsNotNullOrEmpty())
                {
                    // A non-numeric operand becomes -1, so the barcode comparison still compiles
                    // to an integer test.
                    var value = int.TryParse(s, out int barcode) ? barcode : -1;

                    query = query.Where(x =>
                        x.FileName!.ToLower() == s ||
                        x.DocNumber == s ||
                        x.Container.Barcode == value);
                }

                else if (o.NotEquals(searchTerm, out s) && s.IsNotNullOrEmpty())
                {
                    var value = int.TryParse(s, out int barcode) ? barcode : -1;

                    // NotEquals requires all three fields to differ, so a document is excluded if
                    // any one of them equals the operand.
                    query = query.Where(x =>
                        x.FileName!.ToLower() != s &&
                        x.DocNumber != s &&
                        x.Container.Barcode != value);
                }

                else if (o.StartsWith(searchTerm, out s) && s.IsNotNullOrEmpty())
                {
                    var value = int.TryParse(s, out int barcode) ? barcode : -1;

                    // Barcodes are compared as text here, so "12" matches barcodes 12, 120 and
                    // 1234.
                    query = query.Where(x =>
                        x.FileName!.ToLower().StartsWith(s) ||
                        x.DocNumber!.StartsWith(s) ||
                        x.Container.Barcode.ToString().StartsWith(s));
                }

                else if (o.EndsWith(searchTerm, out s) && s.IsNotNullOrEmpty())
                {
                    var value = int.TryParse(s, out int barcode) ? barcode : -1;

                    query = query.Where(x =>
                        x.FileName!.ToLower().EndsWith(s) ||
                        x.DocNumber!.EndsWith(s) ||
                        x.Container.Barcode.ToString().EndsWith(s));
                }

                else if (o.In(searchTerm, out s) && s.IsNotNullOrEmpty())
                {
                    // The In operand is a comma list. Each token is kept trimmed and also parsed
                    // as an integer, with -1 when it is not numeric.
                    var arr = s.Split(',').Select(z =>
                    {
                        var v = z.Trim();
                        var value = int.TryParse(v, out int barcode) ? barcode : -1;
                        return new { v, value };
                    }).ToList();

                    // Both ends are captured before any token is removed, so lastBound still
                    // checks the original last token even after "start" is dropped.
                    var numberFrom = arr.First();
                    var lastBound = arr.Last();

                    // A leading "start" token, in any case, limits results to Ids up to GetMinId's
                    // value for the current user, or 0 when UserId is null. The token is then
                    // removed from the list.
                    if (numberFrom.v.ToLower() == "start")
                    {
                        query = query.Where(x => x.Id <= GetMinId(UserId ?? 0));
                        arr = arr.Where((z, i) => i > 0).ToList();
                    }

                    // "12Max" reads the statuses of the 12 highest-Id rows. n1 counts rows with
                    // Filters.OCRNhapMoiStatus and n2 rows with status 0. When n2 is 0, n1 = 4
                    // trims one token from the end, down to n1 = 0 trimming five. A trim longer
                    // than the list leaves it empty rather than throwing.
                    if (lastBound.v == "12Max")
                    {
                        var list = query.OrderByDescending(x => x.Id).Select(x => new { x.Id, x.OCRStatus }).Take(12).ToList();
                        var n1 = list.Count(x => x.OCRStatus == Filters.OCRNhapMoiStatus);
                        var n2 = list.Count(x => x.OCRStatus == 0);

                        if (n1 == 4 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 1).ToList();
                        if (n1 == 3 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 2).ToList();
                        if (n1 == 2 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 3).ToList();
                        if (n1 == 1 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 4).ToList();
                        if (n1 == 0 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 5).ToList();

                        // For "12Max" the result is simply the 12 highest-Id rows that pass the
                        // filters.
                        query = query.OrderByDescending(x => x.Id).Take(12);
                    }

                    else
                    {
                        bool isMax = false;
                        var n1 = 0;
                        var n2 = 0;

                        // "10Max" takes the same counts over the 10 newest rows. When n2 is 0, n1
                        // = 8 drops one token, down to n1 = 0 dropping nine. Only one rule fires
                        // because n1 does not change.
                        if (lastBound.v == "10Max")
                        {
                            var list = query.OrderByDescending(x => x.Id).Select(x => new { x.Id, x.OCRStatus }).Take(10).ToList();
                            n1 = list.Count(x => x.OCRStatus == Filters.OCRNhapMoiStatus);
                            n2 = list.Count(x => x.OCRStatus == 0);

                            if (n1 == 8 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 1).ToList();
                            if (n1 == 7 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 2).ToList();
                            if (n1 == 6 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 3).ToList();
                            if (n1 == 5 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 4).ToList();

                            if (n1 == 4 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 5).ToList();
                            if (n1 == 3 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 6).ToList();
                            if (n1 == 2 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 7).ToList();
                            if (n1 == 1 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 8).ToList();
                            if (n1 == 0 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 9).ToList();

                            isMax = true;
                        }

                        else if (lastBound.v == "5Max")
                        {
                            // "5Max" works the same way over the 5 newest rows: n1 = 3 drops one
                            // token, down to n1 = 0 dropping four.
                            var list = query.OrderByDescending(x => x.Id).Select(x => new { x.Id, x.OCRStatus }).Take(5).ToList();
                            n1 = list.Count(x => x.OCRStatus == Filters.OCRNhapMoiStatus);
                            n2 = list.Count(x => x.OCRStatus == 0);

                            if (n1 == 3 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 1).ToList();
                            if (n1 == 2 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 2).ToList();
                            if (n1 == 1 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 3).ToList();
                            if (n1 == 0 && n2 == 0) arr = arr.Where((z, i) => i < arr.Count - 4).ToList();

                            isMax = true;
                        }

                        // Without a Max bound, the tokens match a document by container barcode
                        // (numbers), or by lowercased file name or lowercased DocNumber (all
                        // tokens).
                        var barcodes = arr.Select(z => z.value).ToArray();
                        var fileNames = arr.Select(z => z.v.ToLower()).ToArray();

                        // In the Max cases the query becomes the n1 newest rows. For example,
                        // 10Max with 6 matching rows among the newest 10 and none at status 0
                        // returns the six highest-Id documents; n1 = 0 returns no rows.
                        if (isMax) query = query.OrderByDescending(x => x.Id).Take(n1);
                        else query = query.Where(x => barcodes.Contains(x.Container.Barcode) || fileNames.Contains(x.FileName!.ToLower()) || fileNames.Contains(x.DocNumber!.ToLower()));
                    }
                }

                else
                {
                    // Plain search matches a lowercased file name or a DocNumber containing the
                    // term as typed, or a barcode equal to the term when it parses as an integer.
                    var value = int.TryParse(searchTerm, out int barcode) ? barcode : -1;

                    query = query.Where(x =>
                        x.FileName!.ToLower().Contains(searchTerm) ||
                        x.DocNumber!.Contains(searchTerm) ||
                        x.Container.Barcode == value);
                }
            }

            // Sorting falls back to CreatedAt when SortField is unset. ProjectTo maps through
            // AutoMapper inside the query, and ToDataSourceResult applies the options' paging and
            // the rest of the load options.
            var dr = query
                .OrderDynamic(Filters.SortField, Filters.IsSortAscending, "CreatedAt")
                .ProjectTo<DocumentDto>(Mapper.ConfigurationProvider)
                .ToDataSourceResult(options);

            // Prints the SQL of the filtered query, before sorting and projection, to the console.
            Console.WriteLine(Database.GetRawString(query));

            return dr;

        }

        /// <summary>
        /// Returns containers with all filtering, sorting and paging left to the load options.
        /// </summary>
        public DataSourceResult LookupContainer(DataSourceLoadOptions options)
        {
            return Database.Container.ToDataSourceResult(options);
        }

        /// <summary>
        /// Publishes one StartOCR message with UserId 1. Arg1 carries a serialized FilterRequest
        /// for the non-supervisor scope with OCR status "3".
        /// </summary>
        public void BulkContainer()
        {
            _rabbit.Publish(new AIMessage()
            {
                EventType = AIMessageTypes.StartOCR,
                UserId = 1,
                Arg1 = JsonConvert.SerializeObject(new FilterRequest()
                {
                    IsSupervisor = false,
                    OCRStatus = "3"
                }),
            });
        }

        /// <summary>
        /// Finds a customer by key and returns its DaiDien and ChucVu as the representative. A
        /// missing id makes customer null and throws NullReferenceException.
        /// </summary>
        public Representative GetRepesentativeOfCustomer(int customerId)
        {
            var customer = Database.Customer.Find(customerId);

            return new Representative()
            {
                Name = customer!.DaiDien,
                Title = customer!.ChucVu,
            };
        }

        /// <summary>
        /// Lists authorised users of the group coded "OCR", shown as "(code) full name".
        /// </summary>
        public List<object> GetUserOcrDataSource()
        {
            return Database.User.Where(x => x.Group.Code == "OCR" && x.IsAuthorize == true).Select(x => new
            {
                Value = x.Id,
                Text = $"({x.Code}) {x.Fullname}"
            }).ToList<object>();
        }

        /// <summary>
        /// Skips the first OCRStatusList entry and converts each remaining value to an int with
        /// TryInt.
        /// </summary>
        public List<object> GetOCRStatusDataSource()
        {
            return Document.OCRStatusList.Where((x, i) => i > 0).Select(x => new
            {
                Value = x.Value.TryInt(),
                Text = x.Text
            }).ToList<object>();
        }

        /// <summary>
        /// Same as the OCR list: the first ExportStatusList entry is skipped and values become
        /// ints.
        /// </summary>
        public List<object> GetExportStatusDataSource()
        {
            return Document.ExportStatusList.Where((x, i) => i > 0).Select(x => new
            {
                Value = x.Value.TryInt(),
                Text = x.Text
            }).ToList<object>();
        }
    }
}

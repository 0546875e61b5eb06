/*
 * Reads documents, batches, scan history and bucket file paths from PostgreSQL and shapes the rows
 * into anonymous objects. Most methods open the EF Core context's Npgsql connection if needed, run
 * one stored procedure or text query, and map columns by position, turning NULL into "" or null.
 * They close the connection on success and again in finally. Paged listings share one formula for
 * the row offset and the running row number. getDocumentNumberBucket loads paths through LINQ and
 * filters them in memory, and getPresignedUrl only checks the requested method before handing the
 * call on.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Data;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.MassTransit.Queues.Commands;
using ALSAVAN.Shared.Queues.MassTransit.Queues.RabbitMQ;
using MassTransit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Data;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Runs the Document_Get procedure for one id and returns its first two columns as a tuple.
        /// Every row whose column is not NULL overwrites that slot, so with several rows each slot
        /// holds its column's last non-NULL value. With no rows, or only NULLs, both slots stay
        /// null.
        /// </summary>
        public async Task<(object?, object?)> getDocument(Guid id)
        {
            // The connection is taken from the EF Core context, so it is not disposed here; it is
            // opened only if not already open.
            var conn = (NpgsqlConnection)context.Database.GetDbConnection();

            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            string uspProcedure = "Document_Get";
            // The using declaration disposes the command when the method returns, which is after
            // the finally block has closed the connection.
            using var cmd = new NpgsqlCommand(uspProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("inpid", id);
            Console.WriteLine("inpid " + id);

            object? resultObject = null;
            object? resultObjectRaw = null;

            try
            {
                // If executing or reading throws, the closes below are skipped and only the
                // finally block closes the connection.
                using var dr = await cmd.ExecuteReaderAsync();

                while (dr.Read())
                {
                    if (!dr.IsDBNull(0))
                    {
                        resultObject = dr.GetValue(0);
                    }
                    if (!dr.IsDBNull(1))
                    {
                        resultObjectRaw = dr.GetValue(1);
                    }

                }
                await dr.CloseAsync();

                // Closing here and again in finally does no harm: on the normal path the finally
                // check sees Closed and does nothing.
                if (conn.State != System.Data.ConnectionState.Closed)
                    await conn.CloseAsync();

                return (resultObject, resultObjectRaw);
            }
            finally
            {
                // Runs on both normal and exceptional exits, so a failed query never leaves the
                // context's connection open.
                if (conn.State != System.Data.ConnectionState.Closed)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Runs Document_GetListWithFilter with only search text, offset and page size, and reads
        /// no columns. The list holds the integer 1 once per returned row, so only its length
        /// carries information. Unlike getDocuments, it sends no user claims, dates or state.
        /// </summary>
        public IEnumerable<object?>? getDocumentsV1_O(FilteredPagination paging)
        {
            string uspProcedure = "Document_GetListWithFilter";

            // The command starts without a connection. It is attached after the connection is
            // opened, inside try, so the finally block still runs if opening fails.
            using (var cmd = new NpgsqlCommand { CommandText = uspProcedure })
            {
                var conn = (NpgsqlConnection)context.Database.GetDbConnection();

                try
                {
                    if (conn.State != ConnectionState.Open)
                        conn.Open();

                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // A null search term is sent as an empty string rather than as DBNull.
                    cmd.Parameters.AddWithValue("@inpsearchTerm", paging.search ?? "");
                    // The offset is (page - 1) * page_size; for example, page 3 with page_size 20
                    // skips 40 rows. When page_size is zero or negative, the offset becomes 0 and
                    // the size falls back to 10, so the first ten rows come back whatever page was
                    // asked for.
                    cmd.Parameters.AddWithValue("@inppageindex", (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0));
                    cmd.Parameters.AddWithValue("@inppagesize", paging.page_size > 0 ? paging.page_size : 10);

                    using (var dr = cmd.ExecuteReader())
                    {
                        var data = new List<dynamic>();
                        while (dr.Read())
                        {
                            data.Add(1);

                        }
                        dr.Close();


                        conn.Close();
                        return data;
                    }
                }
                finally
                {
                    if (conn.State != ConnectionState.Closed)
                        conn.Close();
                }
            }
        }

        /// <summary>
        /// Sends the caller's username, role group, department and root flag to
        /// Document_GetListWithFilter, together with search, paging, date range and state, so the
        /// procedure decides which rows a user may see. Each row is mapped by fixed column
        /// positions, from 0 up to 119, into a flat object plus a nested history object. These
        /// positions tie this method to the procedure's exact column order. A column added or moved
        /// in the procedure shifts every later mapping, and once a row is read, a result with fewer
        /// than 120 columns makes the reader throw.
        /// </summary>
        public async Task<IEnumerable<object?>?> getDocuments(UserClaims userClaims, FilteredPaginationWithDate paging)
        {
            var conn = (NpgsqlConnection)context.Database.GetDbConnection();

            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            string uspProcedure = "Document_GetListWithFilter";
            using var cmd = new NpgsqlCommand(uspProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;

            // Missing claims are sent as empty strings, never as DBNull.
            cmd.Parameters.AddWithValue("inpusername", userClaims.username ?? "");
            cmd.Parameters.AddWithValue("inprolegroup", userClaims.rolegroup ?? "");
            cmd.Parameters.AddWithValue("inpdepartment", userClaims.department ?? "");
            cmd.Parameters.AddWithValue("@inpsearchTerm", paging.search ?? "");
            // Same offset rule as getDocumentsV1_O: zero or negative page_size gives offset 0 and
            // size 10.
            cmd.Parameters.AddWithValue("@inppageindex", (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0));
            cmd.Parameters.AddWithValue("@inppagesize", paging.page_size > 0 ? paging.page_size : 10);
            // Dates are passed as text exactly as received; a missing bound is sent as "".
            cmd.Parameters.AddWithValue("@inpdateStart", paging.document_date_start ?? "");
            cmd.Parameters.AddWithValue("@inpdateEnd", paging.document_date_end ?? "");
            cmd.Parameters.AddWithValue("@inpisroot", (bool)userClaims.isroot);
            cmd.Parameters.AddWithValue("@inpstate", paging.state ?? "");

            Console.WriteLine("paging.state");
            Console.WriteLine(paging.state);

            // no counts rows on this page from 1, and adding the page offset gives each row's
            // absolute position. For example, page 2 with page_size 10 numbers its rows 11, 12 and
            // so on.
            var no = 1;
            try
            {
                var data = new List<dynamic>();
                using var dr = await cmd.ExecuteReaderAsync();


                while (await dr.ReadAsync())
                {
                    // The scan, OCR and update fields start as "", so a NULL column leaves an
                    // empty string. Only the update fields are later turned into null when empty.
                    string? UserScan = "";
                    string? UserScanAt = "";
                    string? UserOcr = "";
                    string? UserOcrAt = "";
                    string? UpdatedBy = "";
                    string? UpdatedAt = "";

                    // ไม่ใช้ข้อมูลจาก User แล้ว ถ้ามีชื่อ ใน document แล้ว
                    var UserCheckBy1 = dr.IsDBNull(58) ? "" : dr.GetValue(58);
                    // Columns 58 to 65 hold four user/date check pairs, read as raw objects. A
                    // NULL becomes "" here and then null in the objects below, because each value
                    // is kept only when its ToString() is non-empty.
                    var DateCheck1 = dr.IsDBNull(59) ? "" : dr.GetValue(59);
                    var UserCheckBy2 = dr.IsDBNull(60) ? "" : dr.GetValue(60);
                    var DateCheck2 = dr.IsDBNull(61) ? "" : dr.GetValue(61);
                    var UserCheckBy3 = dr.IsDBNull(62) ? "" : dr.GetValue(62);
                    var DateCheck3 = dr.IsDBNull(63) ? "" : dr.GetValue(63);
                    var UserCheckBy4 = dr.IsDBNull(64) ? "" : dr.GetValue(64);
                    var DateCheck4 = dr.IsDBNull(65) ? "" : dr.GetValue(65);

                    // Columns 3 to 6 are scan user, scan time, OCR user and OCR time, converted to
                    // strings with the provider's default formatting.
                    if (!dr.IsDBNull(3))
                    {
                        UserScan = dr.GetValue(3).ToString();
                    }
                    if (!dr.IsDBNull(4))
                    {
                        UserScanAt = dr.GetValue(4).ToString();
                    }
                    if (!dr.IsDBNull(5))
                    {
                        UserOcr = dr.GetValue(5).ToString();
                    }
                    if (!dr.IsDBNull(6))
                    {
                        UserOcrAt = dr.GetValue(6).ToString();
                    }

                    // Columns 35 and 36 are the last update user and time. They appear both inside
                    // history and at the top level of the row object.
                    if (!dr.IsDBNull(35))
                    {
                        UpdatedBy = dr.GetValue(35).ToString();
                    }
                    if (!dr.IsDBNull(36))
                    {
                        UpdatedAt = dr.GetValue(36).ToString();
                    }

                    // history carries only the first two check pairs; pairs 3 and 4 appear only at
                    // the top level.
                    var history = new
                    {

                        UserScan = UserScan,
                        UserScanAt = UserScanAt,
                        UserOcr = UserOcr,
                        UserOcrAt = UserOcrAt,
                        UpdatedBy = !string.IsNullOrEmpty(UpdatedBy) ? UpdatedBy : null,
                        UpdatedAt = !string.IsNullOrEmpty(UpdatedAt) ? UpdatedAt : null,
                        UserCheckBy1 = !string.IsNullOrEmpty(UserCheckBy1?.ToString()) ? UserCheckBy1 : null,
                        DateCheck1 = !string.IsNullOrEmpty(DateCheck1?.ToString()) ? DateCheck1 : null,
                        UserCheckBy2 = !string.IsNullOrEmpty(UserCheckBy2?.ToString()) ? UserCheckBy2 : null,
                        DateCheck2 = !string.IsNullOrEmpty(DateCheck2?.ToString()) ? DateCheck2 : null,
                    };

                    // file_status is the one field whose NULL becomes "wait" rather than "".
                    // Columns 1, 11, 37 to 57, 66 to 83, 87 to 95, 99 to 101 and 103 are not read
                    // here; getDocumentsV1 does expose 99 to 101.
                    var obj = new
                    {
                        no = (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0) + no,
                        FileName = dr.IsDBNull(0) ? "" : dr.GetValue(0),
                        doc_type = dr.IsDBNull(2) ? "" : dr.GetValue(2),
                        history = history,
                        document_type = dr.IsDBNull(7) ? "" : dr.GetValue(7),
                        document_path = dr.IsDBNull(8) ? "" : dr.GetValue(8),
                        document_id = dr.IsDBNull(9) ? "" : dr.GetValue(9),
                        program_code = dr.IsDBNull(10) ? "" : dr.GetValue(10),
                        file_status = dr.IsDBNull(12) ? "wait" : dr.GetValue(12),
                        document_date = dr.IsDBNull(13) ? "" : dr.GetValue(13),
                        payee = dr.IsDBNull(14) ? "" : dr.GetValue(14),
                        department = dr.IsDBNull(15) ? "" : dr.GetValue(15),
                        payee_description = dr.IsDBNull(16) ? "" : dr.GetValue(16),
                        mimetype = dr.IsDBNull(17) ? "" : dr.GetValue(17),
                        size = dr.IsDBNull(18) ? "" : dr.GetValue(18),
                        vat_number = dr.IsDBNull(19) ? "" : dr.GetValue(19),
                        batchid = dr.IsDBNull(20) ? "" : dr.GetValue(20),
                        bucket_search = dr.IsDBNull(21) ? "" : dr.GetValue(21),
                        account_number = dr.IsDBNull(22) ? "" : dr.GetValue(22),
                        document_number = dr.IsDBNull(23) ? "" : dr.GetValue(23),
                        doc_category = dr.IsDBNull(24) ? "" : dr.GetValue(24),
                        total = dr.IsDBNull(25) ? "" : dr.GetValue(25),
                        confidence = dr.IsDBNull(26) ? "" : dr.GetValue(26),
                        rotategrade = dr.IsDBNull(27) ? "" : dr.GetValue(27),
                        page = dr.IsDBNull(28) ? "" : dr.GetValue(28),
                        istable = dr.IsDBNull(29) ? "" : dr.GetValue(29),
                        pagetable = dr.IsDBNull(30) ? "" : dr.GetValue(30),
                        error2301 = dr.IsDBNull(31) ? "" : dr.GetValue(31),
                        error2302 = dr.IsDBNull(32) ? "" : dr.GetValue(32),
                        supplierid1 = dr.IsDBNull(33) ? "" : dr.GetValue(33),
                        supplierid2 = dr.IsDBNull(34) ? "" : dr.GetValue(34),
                        vendor_tax_id = dr.IsDBNull(84) ? "" : dr.GetValue(84),
                        vendor_tax_name = dr.IsDBNull(85) ? "" : dr.GetValue(85),
                        vendor_branch_id = dr.IsDBNull(86) ? "" : dr.GetValue(86),

                        document_refrence_date = dr.IsDBNull(96) ? "" : dr.GetValue(96),
                        document_refrence_number = dr.IsDBNull(97) ? "" : dr.GetValue(97),
                        summary_job = dr.IsDBNull(98) ? "" : dr.GetValue(98),

                        payment_date = dr.IsDBNull(102) ? "" : dr.GetValue(102),

                        UpdatedBy = !string.IsNullOrEmpty(UpdatedBy) ? UpdatedBy : null,
                        UpdatedAt = !string.IsNullOrEmpty(UpdatedAt) ? UpdatedAt : null,
                        UserCheckBy1 = !string.IsNullOrEmpty(UserCheckBy1?.ToString()) ? UserCheckBy1 : null,
                        DateCheck1 = !string.IsNullOrEmpty(DateCheck1?.ToString()) ? DateCheck1 : null,
                        UserCheckBy2 = !string.IsNullOrEmpty(UserCheckBy2?.ToString()) ? UserCheckBy2 : null,
                        DateCheck2 = !string.IsNullOrEmpty(DateCheck2?.ToString()) ? DateCheck2 : null,
                        UserCheckBy3 = !string.IsNullOrEmpty(UserCheckBy3?.ToString()) ? UserCheckBy3 : null,
                        DateCheck3 = !string.IsNullOrEmpty(DateCheck3?.ToString()) ? DateCheck3 : null,
                        UserCheckBy4 = !string.IsNullOrEmpty(UserCheckBy4?.ToString()) ? UserCheckBy4 : null,
                        DateCheck4 = !string.IsNullOrEmpty(DateCheck4?.ToString()) ? DateCheck4 : null,

                        // map field ใหม่สำหรับส่งเอกสารเบิกเงิน
                        fiscal_year = dr.IsDBNull(104) ? "" : dr.GetValue(104),
                        document_type_withdrawal = dr.IsDBNull(105) ? "" : dr.GetValue(105),
                        sap_code = dr.IsDBNull(106) ? "" : dr.GetValue(106),
                        beneficiary_type = dr.IsDBNull(107) ? "" : dr.GetValue(107),
                        division_code = dr.IsDBNull(108) ? "" : dr.GetValue(108),
                        department_code = dr.IsDBNull(109) ? "" : dr.GetValue(109),
                        payee_template_fill_code = dr.IsDBNull(110) ? "" : dr.GetValue(110),
                        vat_withholding_code = dr.IsDBNull(111) ? "" : dr.GetValue(111),
                        fi_posting_date = dr.IsDBNull(112) ? "" : dr.GetValue(112),
                        letter_number = dr.IsDBNull(113) ? "" : dr.GetValue(113),
                        letter_date = dr.IsDBNull(114) ? "" : dr.GetValue(114),
                        bank_type = dr.IsDBNull(115) ? "" : dr.GetValue(115),
                        bank_code = dr.IsDBNull(116) ? "" : dr.GetValue(116),
                        bank_account_number = dr.IsDBNull(117) ? "" : dr.GetValue(117),
                        payment_method = dr.IsDBNull(118) ? "" : dr.GetValue(118),
                        recipient_account_number = dr.IsDBNull(119) ? "" : dr.GetValue(119),
                    };
                    // Rows are added in the order the procedure returns them; no sorting happens
                    // here.
                    data.Add(obj);
                    no += 1;

                }
                await dr.CloseAsync();

                if (conn.State != ConnectionState.Closed)
                    await conn.CloseAsync();

                return data;
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                    await conn.CloseAsync();
            }
        }


        /// <summary>
        /// Calls Document_GetLastBatch with no parameters and wraps each row's first column as {
        /// batchid }, with "" for NULL. No rows give an empty list, never null.
        /// </summary>
        public async Task<IEnumerable<object?>?> getLastBatch()
        {
            var conn = (NpgsqlConnection)context.Database.GetDbConnection();

            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            string uspProcedure = "Document_GetLastBatch";
            using var cmd = new NpgsqlCommand(uspProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            try
            {
                var data = new List<dynamic>();
                using var dr = await cmd.ExecuteReaderAsync();

                while (await dr.ReadAsync())
                {
                    // Each row becomes an object with a single batchid property, the same shape
                    // getBatch returns.
                    var obj = new
                    {
                        batchid = dr.IsDBNull(0) ? "" : dr.GetValue(0),
                    };
                    data.Add(obj);

                }
                await dr.CloseAsync();

                if (conn.State != ConnectionState.Closed)
                    await conn.CloseAsync();

                return data;
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Same shape as getLastBatch, but runs Document_GetBatch with the search text. Which rows
        /// match is decided by the procedure.
        /// </summary>
        public async Task<IEnumerable<object?>?> getBatch(string search)
        {
            var conn = (NpgsqlConnection)context.Database.GetDbConnection();

            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            string uspProcedure = "Document_GetBatch";
            using var cmd = new NpgsqlCommand(uspProcedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;

            // A null search is sent as "" rather than DBNull.
            cmd.Parameters.AddWithValue("inpsearch", search ?? "");

            try
            {
                var data = new List<dynamic>();
                using var dr = await cmd.ExecuteReaderAsync();

                while (await dr.ReadAsync())
                {
                    var obj = new
                    {
                        batchid = dr.IsDBNull(0) ? "" : dr.GetValue(0),
                    };
                    data.Add(obj);

                }
                await dr.CloseAsync();

                if (conn.State != ConnectionState.Closed)
                    await conn.CloseAsync();

                return data;
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                    await conn.CloseAsync();
            }
        }


        /// <summary>
        /// Lists the FilePath values of the DocumentMasters the caller may see, narrowed by tab and
        /// state and then by search. The database query decides visibility; state and search
        /// filtering then run in memory over every loaded path. Only search, current_tags, modal
        /// and sub_modal are read from paging. page and page_size are not applied, so all matching
        /// paths come back.
        /// </summary>
        public async Task<IList<string>?> getDocumentNumberBucket(UserClaims userClaims, FilteredPagination paging)
        {
            var documentNumberBucketList = new List<string>();
            string[] splitBucket = $"bucket/{userClaims.rolegroup}/{userClaims.department}/".Split(delimiter);

            // A role group listed in bucketShowAll sees every row. Any other user sees only paths
            // containing bucket/{rolegroup}/{department}/; for example, role group finance with
            // department ap needs bucket/finance/ap/ in the path. A null role group is tested as
            // "" against bucketShowAll, and a null claim adds nothing to the path text, giving
            // bucket//ap/.
            List<string?> masterList = await context.DocumentMasters
                .Where(p => (
                            bucketShowAll.Contains(userClaims.rolegroup ?? "") ||
                            (p.FilePath.Contains($"bucket/{userClaims.rolegroup}/{userClaims.department}/"))
                        ))
                .Select(p => p.FilePath)
                .ToListAsync();

            foreach (var item in masterList)
            {
                var DocumentImageFilename = item;
                // Null or empty paths are dropped before any filter and never reach the result.
                if (!string.IsNullOrEmpty(item))
                {
                    // State filters run only when current_tags is "all", modal is "approved" or
                    // "waiting_buckets", or the user is root. In every other case each visible
                    // path goes straight to the search check. State is detected by an ordinal
                    // substring test of a marker value against the whole path.
                    if (((paging.current_tags ?? "") == "all" || (paging.modal ?? "") == "approved" || (paging.modal ?? "") == "waiting_buckets" || userClaims.isroot == true))
                    {
                        // approve (สถานะ 1 อนุมัติ)
                        if (paging.current_tags == "approved")
                        {
                            // With no sub_modal, the approved tab applies no state filter.
                            if (((paging.sub_modal ?? "") == "") || paging.sub_modal == null)
                            {
                            }
                            else if (paging.sub_modal == "awaiting_approval")
                            {
                                // awaiting_approval keeps only paths containing the approved
                                // marker of documentStateForApprove.
                                if (!item.Contains(documentStateForApprove.approved))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "done_exporting")
                            {
                                // done_exporting keeps only paths containing the export marker.
                                if (!item.Contains(documentState.export))
                                {
                                    continue;
                                }
                            }
                        }
                        else if (paging.current_tags == "view_edit_document_information")
                        {
                            // view_edit_document_information works the other way round: it drops
                            // paths carrying the approved marker and keeps all others.
                            if (item.Contains(documentStateForApprove.approved))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // For any other tag, sub_modal selects one marker. Branches are tried
                            // in order and the first whose condition holds applies. An unknown
                            // sub_modal applies no filter and keeps the path, and so does
                            // done_scan, incomplete_scan or waiting without the modal it requires.
                            if (((paging.sub_modal ?? "") == "" || paging.sub_modal == null))
                            {
                            }
                            else if (paging.sub_modal == "wait")
                            {
                                if (!item.Contains(documentState.wait))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "scanning")
                            {
                                if (!item.Contains(documentState.scanning))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "scanned")
                            {
                                if (!item.Contains(documentState.scanned))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "waiting_update_information")
                            {
                                // waiting_update_information matches the waitInDepartment marker,
                                // not the plain wait marker.
                                if (!item.Contains(documentState.waitInDepartment))
                                {
                                    continue;
                                }
                            }
                            else if (paging.modal == "waiting_documents" && paging.sub_modal == "done_scan")
                            {
                                // done_scan uses the same scanned marker as the scanned branch,
                                // but only under the waiting_documents modal.
                                if (!item.Contains(documentState.scanned))
                                {
                                    continue;
                                }
                            }
                            else if (paging.modal == "waiting_documents" && paging.sub_modal == "incomplete_scan")
                            {
                                // incomplete_scan keeps a path carrying either the incomplete or
                                // the er2 marker; the path is dropped only when both are absent.
                                if ((!item.Contains(documentState.incomplete)) && (!item.Contains(documentState.er2)))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "export")
                            {
                                if (!item.Contains(documentState.export))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "imported")
                            {
                                if (!item.Contains(documentState.imported))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "reject")
                            {
                                if (!item.Contains(documentState.reject))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "processing")
                            {
                                // processing maps to the ocrPending marker.
                                if (!item.Contains(documentState.ocrPending))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "waiting" && paging.modal == "waiting_buckets")
                            {
                                // "waiting" is a different value from "wait" above and needs the
                                // waiting_buckets modal; both keep paths with the wait marker.
                                if (!item.Contains(documentState.wait))
                                {
                                    continue;
                                }
                            }
                            else if (paging.sub_modal == "void")
                            {
                                // void maps to the approvedVoid marker.
                                if (!item.Contains(documentState.approvedVoid))
                                {
                                    continue;
                                }
                            }
                        }
                    }
                    // Search is a case-insensitive substring test on the full path, so it also
                    // matches folder names. Searching "finance" keeps every path under
                    // bucket/finance/.
                    if (string.IsNullOrEmpty(paging.search))
                    {
                        documentNumberBucketList.Add(DocumentImageFilename);
                    }
                    else
                    {
                        if (DocumentImageFilename.Contains((paging.search ?? ""), StringComparison.OrdinalIgnoreCase))
                        {
                            documentNumberBucketList.Add(DocumentImageFilename);
                        }
                    }

                }
            }

            // Paths come back in the order the query loaded them. The list is empty, never null,
            // when nothing matches.
            return documentNumberBucketList;
        }

        /// <summary>
        /// Accepts only the two presigned method names and passes the whole parameter object to
        /// zalvaroClusterS3Request.getPresigned, returning its result unchanged. Any other
        /// method_s3, including null, returns null without making that call.
        /// </summary>
        public async Task<string?> getPresignedUrl(S3ViewMultiQuery param)
        {

            Console.WriteLine("param.method_s3");
            Console.WriteLine(param.method_s3);

            // The comparison is exact and case-sensitive, so a value that differs only in case is
            // rejected.
            if (param.method_s3 != "presigned_url_get" && param.method_s3 != "presigned_url_put")
            {
                return null;
            }

            Console.WriteLine("param.method_s3.getpre");
            Console.WriteLine(param.method_s3);

            var getPresignedResult = await zalvaroClusterS3Request.getPresigned(param);

            return getPresignedResult;
        }

        /// <summary>
        /// Builds one page of scan history with text SQL and returns a two-element array: the row
        /// list and the total match count. It reads DocumentMaster directly rather than calling a
        /// procedure, so the query text here sets the column order the positions below rely on.
        /// </summary>
        public IEnumerable<object?>? getHistory(FilteredPagination paging)
        {
            var conn = (NpgsqlConnection)context.Database.GetDbConnection();

            try
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                // In the query below, the first CTE expands each History jsonb object with
                // jsonb_each_text and keeps only its UserScanAt entry. With no filter date, it
                // keeps documents whose scan date is on or after today minus two days, which
                // covers three calendar dates. With a filter date, it keeps those whose scan date,
                // cast to date and then to text, equals it; under PostgreSQL's default ISO
                // DateStyle that is the YYYY-MM-DD form.
                NpgsqlCommand cmd = new NpgsqlCommand();
                cmd.Connection = conn;

                // Define the query
                String query = $@"
                        WITH CTE_PARENTINGMASTER AS (
                            SELECT 
                                   ""FileName""
                                    , VALUE->>'UserScan' AS ""UserScan""
                                    ,TO_CHAR((VALUE->>'UserScanAt')::TIMESTAMP AT TIME ZONE 'UTC+7', 'DD/MM/YYYY HH24:MI:SS') AS ""UserScanAt""
                                    , VALUE->>'UserOcr' AS ""UserOcr""
                                    ,TO_CHAR((VALUE->>'UserOcrAt')::TIMESTAMP AT TIME ZONE 'UTC+7', 'DD/MM/YYYY HH24:MI:SS') AS ""UserOcrAt""
                    
                                    /*""FileName"" ,
                                    ""DocType"",
                                    ""History"" AS ""Method""
                                    ,VALUE ->> 'UserScan' as ""UserScan""
                                    ,VALUE ->> 'UserScanAt' as ""UserScanAt""
                                    ,VALUE ->> 'UserOcr' as ""UserOcr""
                                    ,VALUE ->> 'UserOcrAt' as ""UserOcrAt""
                                    ,""UpdatedBy""
                                	,TO_CHAR(""UpdatedAt""::timestamp AT TIME ZONE 'UTC+7', 'YYYY-MM-DD HH24:MI:SS') as ""UpdatedAt""
                                	,""UserCheckBy1""
                                	,""DateCheck1""
                                	,""UserCheckBy2""
                                	,""DateCheck2"" */
                                FROM ""DocumentMaster""
                                CROSS JOIN LATERAL jsonb_each_text(""History"") AS parent(key, value)
                                WHERE parent.""key"" = 'UserScanAt'
                                    AND(
                               		(NULLIF(@filterdate,'') is null AND parent.value::timestamp::date >= ((NOW() - INTERVAL '2 days')::timestamp::date))
                               		or 
                               		(NULLIF(@filterdate,'') is not null AND parent.value::timestamp::date::text = @filterdate)
                               		)
          
                        ), 
                        CTE_FINAL AS ( 
                            SELECT ""DocumentMaster"".""FileName"" ,
                                    ""DocumentMaster"".""DocType"",
                                    ""DocumentMaster"".""History"" AS ""Method""
                                    ,CTE_PARENTINGMASTER.""UserScan"" as ""UserScan""
                                    ,CTE_PARENTINGMASTER.""UserScanAt"" as ""UserScanAt""
                                    ,CTE_PARENTINGMASTER.""UserOcr"" as ""UserOcr""
                                    ,CTE_PARENTINGMASTER.""UserOcrAt"" as ""UserOcrAt""
                                    ,""DocumentMaster"".""UpdatedBy""
                                	,TO_CHAR(""DocumentMaster"".""UpdatedAt""::TIMESTAMP AT TIME ZONE 'UTC+7', 'DD/MM/YYYY HH24:MI:SS') AS ""UpdatedAt""
                                	,""DocumentMaster"".""UserCheckBy1""
                                	,TO_CHAR(""DocumentMaster"".""DateCheck1""::TIMESTAMP AT TIME ZONE 'UTC+7', 'DD/MM/YYYY HH24:MI:SS') AS ""DateCheck1""
                                	,""DocumentMaster"".""UserCheckBy2""
                                	,TO_CHAR(""DocumentMaster"".""DateCheck2""::TIMESTAMP AT TIME ZONE 'UTC+7', 'DD/MM/YYYY HH24:MI:SS') AS ""DateCheck2"" 
                                FROM ""DocumentMaster"" 
                                JOIN CTE_PARENTINGMASTER ON ""DocumentMaster"".""FileName"" = CTE_PARENTINGMASTER.""FileName""
                                WHERE NULLIF(@inpsearchTerm, '') is null or ""DocumentMaster"".""FileName"" ilike @inpsearchTerm
                        ) 
                        SELECT *
                        , (SELECT COUNT(*) FROM CTE_FINAL) AS ""filter_counter"" 
                        FROM CTE_FINAL order by (CTE_FINAL.""UserScanAt"")::timestamp desc offset @inppageindex limit @inppagesize
                        ";

                // The second CTE joins back to DocumentMaster on FileName alone, so documents
                // sharing a FileName each pair with every matching scan row; it also applies the
                // ilike search. The outer select attaches COUNT(*) of the whole filtered set to
                // every row before offset and limit cut the page. The count is therefore the
                // overall total, not the page size.
                cmd.CommandText = query;
                cmd.CommandType = CommandType.Text;

                logger.LogInformation($"query {(query)}");
                logger.LogInformation(paging.search);

                // The term is wrapped in % for a contains match, so % or _ typed by the user act
                // as wildcards. A null or empty search becomes "%%", which NULLIF does not turn
                // into NULL, so ilike still runs and matches every non-null FileName.
                cmd.Parameters.AddWithValue("@inpsearchTerm", $"%{paging.search}%");
                cmd.Parameters.AddWithValue("@inppageindex", (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0));
                cmd.Parameters.AddWithValue("@inppagesize", paging.page_size > 0 ? paging.page_size : 10);
                // A missing filter date is sent as "", which NULLIF turns into NULL, selecting the
                // recent-days branch.
                cmd.Parameters.AddWithValue("@filterdate", paging.search_by_date ?? "");

                using (var dr = cmd.ExecuteReader())
                {
                    var no = 1;

                    var count = 0;
                    var data = new List<dynamic>();
                    while (dr.Read())
                    {

                        // Positions 3 to 12 follow CTE_FINAL's select list; column 2, the raw
                        // History jsonb, is not read.
                        var UserScan = dr.IsDBNull(3) ? "" : dr.GetValue(3);
                        var UserScanAt = dr.IsDBNull(4) ? "" : dr.GetValue(4);
                        var UserOcr = dr.IsDBNull(5) ? "" : dr.GetValue(5);
                        var UserOcrAt = dr.IsDBNull(6) ? "" : dr.GetValue(6);
                        var UpdatedBy = dr.IsDBNull(7) ? "" : dr.GetValue(7);
                        var UpdatedAt = dr.IsDBNull(8) ? "" : dr.GetValue(8);
                        var UserCheckBy1 = dr.IsDBNull(9) ? "" : dr.GetValue(9);
                        var DateCheck1 = dr.IsDBNull(10) ? "" : dr.GetValue(10);
                        var UserCheckBy2 = dr.IsDBNull(11) ? "" : dr.GetValue(11);
                        var DateCheck2 = dr.IsDBNull(12) ? "" : dr.GetValue(12);

                        // Unlike getDocuments, scan and OCR values stay as objects, so the text
                        // formatted in the query passes through as is. The update and check fields
                        // become null when empty.
                        var history = new
                        {
                            UserScan = UserScan,
                            UserScanAt = UserScanAt,
                            UserOcr = UserOcr,
                            UserOcrAt = UserOcrAt,
                            UpdatedBy = !string.IsNullOrEmpty(UpdatedBy?.ToString()) ? UpdatedBy : null,
                            UpdatedAt = !string.IsNullOrEmpty(UpdatedAt?.ToString()) ? UpdatedAt : null,
                            UserCheckBy1 = !string.IsNullOrEmpty(UserCheckBy1?.ToString()) ? UserCheckBy1 : null,
                            DateCheck1 = !string.IsNullOrEmpty(DateCheck1?.ToString()) ? DateCheck1 : null,
                            UserCheckBy2 = !string.IsNullOrEmpty(UserCheckBy2?.ToString()) ? UserCheckBy2 : null,
                            DateCheck2 = !string.IsNullOrEmpty(DateCheck2?.ToString()) ? DateCheck2 : null
                        };
                        var obj = new
                        {
                            no = (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0) + no,
                            FileName = dr.IsDBNull(0) ? "" : dr.GetValue(0),
                            doc_type = dr.IsDBNull(1) ? "" : dr.GetValue(1),
                            history = history
                        };

                        // filter_counter holds the same total on every row, so overwriting count
                        // on each row does no harm, and an empty page leaves it at 0. The bigint
                        // is parsed through its string form, so a total above Int32.MaxValue
                        // throws OverflowException.
                        count = Int32.Parse(dr.IsDBNull(13) ? "0" : dr.GetValue(13).ToString() ?? "0");
                        data.Add(obj);
                        no += 1;

                    }
                    dr.Close();
                    conn.Close();

                    // The result is an array of [list, count] typed as a sequence, so callers must
                    // index it rather than treat its items as rows.
                    return new object[] { data, count };
                }
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }
        /// <summary>
        /// Returns the raw UserScanAt text of every document whose value starts with period, where
        /// period is matched against the stored timestamp text. The prefix goes through LIKE, so %
        /// or _ inside it act as wildcards. A null or empty period makes the pattern just %, which
        /// matches every document that has a UserScanAt; documents without one never match.
        /// </summary>
        public IEnumerable<object?>? getHistoryMonthly(string period)
        {
            var conn = (NpgsqlConnection)context.Database.GetDbConnection();

            try
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                NpgsqlCommand cmd = new NpgsqlCommand();
                cmd.Connection = conn;

                // Define the query                   
                String query = @"select ""History"" ->> 'UserScanAt' as ""ScanAt""
                                from ""DocumentMaster""
                                where
                                  (""History"" ->> 'UserScanAt')::TEXT LIKE @period || '%'";

                cmd.CommandText = query;
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@period", period ?? "");



                using (var dr = cmd.ExecuteReader())
                {

                    var data = new List<dynamic>();
                    while (dr.Read())
                    {

                        var ScanAt = dr.IsDBNull(0) ? "" : dr.GetValue(0).ToString();

                        // Items are plain strings, unlike the object rows of the other listings.
                        data.Add(ScanAt);

                    }
                    dr.Close();
                    conn.Close();

                    return data;
                }
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// Variant of getDocuments that calls Document_GetListWithFilter with only search, offset
        /// and size, so no user, date or state filter is sent. Its row shape also differs: it adds
        /// the manual type, category and confidence columns 99 to 101. UpdatedBy and UpdatedAt
        /// appear only at the top level, as "" rather than null when NULL, and its history object
        /// omits them.
        /// </summary>
        public IEnumerable<object?>? getDocumentsV1(UserClaims userClaims, FilteredPagination paging)
        {
            string uspProcedure = "Document_GetListWithFilter";

            // The command starts without a connection, which is attached once the connection has
            // been opened inside try.
            using (var cmd = new NpgsqlCommand { CommandText = uspProcedure })
            {
                var conn = (NpgsqlConnection)context.Database.GetDbConnection();

                try
                {
                    if (conn.State != ConnectionState.Open)
                        conn.Open();

                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@inpsearchTerm", paging.search ?? "");
                    cmd.Parameters.AddWithValue("@inppageindex", (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0));
                    cmd.Parameters.AddWithValue("@inppagesize", paging.page_size > 0 ? paging.page_size : 10);

                    using (var dr = cmd.ExecuteReader())
                    {
                        var no = 1;


                        var data = new List<dynamic>();
                        while (dr.Read())
                        {

                            var UserScan = "";
                            var UserScanAt = "";
                            var UserOcr = "";
                            var UserOcrAt = "";

                            // ไม่ใช้ข้อมูลจาก User แล้ว ถ้ามีชื่อ ใน document แล้ว
                            var UserCheckBy1 = dr.IsDBNull(58) ? "" : dr.GetValue(58);
                            // Same check-pair handling as getDocuments: NULL becomes "" here, then
                            // null in the objects below.
                            var DateCheck1 = dr.IsDBNull(59) ? "" : dr.GetValue(59);
                            var UserCheckBy2 = dr.IsDBNull(60) ? "" : dr.GetValue(60);
                            var DateCheck2 = dr.IsDBNull(61) ? "" : dr.GetValue(61);
                            var UserCheckBy3 = dr.IsDBNull(62) ? "" : dr.GetValue(62);
                            var DateCheck3 = dr.IsDBNull(63) ? "" : dr.GetValue(63);
                            var UserCheckBy4 = dr.IsDBNull(64) ? "" : dr.GetValue(64);
                            var DateCheck4 = dr.IsDBNull(65) ? "" : dr.GetValue(65);

                            // Scan and OCR fields are strings that default to "". This method
                            // reads no update columns into history.
                            if (!dr.IsDBNull(3))
                            {
                                UserScan = dr.GetValue(3).ToString();
                            }
                            if (!dr.IsDBNull(4))
                            {
                                UserScanAt = dr.GetValue(4).ToString();
                            }
                            if (!dr.IsDBNull(5))
                            {
                                UserOcr = dr.GetValue(5).ToString();
                            }
                            if (!dr.IsDBNull(6))
                            {
                                UserOcrAt = dr.GetValue(6).ToString();
                            }

                            var history = new
                            {
                                UserScan = UserScan,
                                UserScanAt = UserScanAt,
                                UserOcr = UserOcr,
                                UserOcrAt = UserOcrAt,
                                UserCheckBy1 = !string.IsNullOrEmpty(UserCheckBy1?.ToString()) ? UserCheckBy1 : null,
                                DateCheck1 = !string.IsNullOrEmpty(DateCheck1?.ToString()) ? DateCheck1 : null,
                                UserCheckBy2 = !string.IsNullOrEmpty(UserCheckBy2?.ToString()) ? UserCheckBy2 : null,
                                DateCheck2 = !string.IsNullOrEmpty(DateCheck2?.ToString()) ? DateCheck2 : null,
                            };

                            // These positions must stay in step with getDocuments, since both read
                            // the same procedure's result. file_status again defaults to "wait".
                            var obj = new
                            {
                                no = (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0) + no,
                                FileName = dr.IsDBNull(0) ? "" : dr.GetValue(0),
                                doc_type = dr.IsDBNull(2) ? "" : dr.GetValue(2),
                                history = history,
                                document_type = dr.IsDBNull(7) ? "" : dr.GetValue(7),
                                document_path = dr.IsDBNull(8) ? "" : dr.GetValue(8),
                                document_id = dr.IsDBNull(9) ? "" : dr.GetValue(9),
                                program_code = dr.IsDBNull(10) ? "" : dr.GetValue(10),
                                file_status = dr.IsDBNull(12) ? "wait" : dr.GetValue(12),
                                document_date = dr.IsDBNull(13) ? "" : dr.GetValue(13),
                                payee = dr.IsDBNull(14) ? "" : dr.GetValue(14),
                                department = dr.IsDBNull(15) ? "" : dr.GetValue(15),
                                payee_description = dr.IsDBNull(16) ? "" : dr.GetValue(16),
                                mimetype = dr.IsDBNull(17) ? "" : dr.GetValue(17),
                                size = dr.IsDBNull(18) ? "" : dr.GetValue(18),
                                vat_number = dr.IsDBNull(19) ? "" : dr.GetValue(19),
                                batchid = dr.IsDBNull(20) ? "" : dr.GetValue(20),
                                bucket_search = dr.IsDBNull(21) ? "" : dr.GetValue(21),
                                account_number = dr.IsDBNull(22) ? "" : dr.GetValue(22),
                                document_number = dr.IsDBNull(23) ? "" : dr.GetValue(23),
                                doc_category = dr.IsDBNull(24) ? "" : dr.GetValue(24),
                                total = dr.IsDBNull(25) ? "" : dr.GetValue(25),
                                confidence = dr.IsDBNull(26) ? "" : dr.GetValue(26),
                                rotategrade = dr.IsDBNull(27) ? "" : dr.GetValue(27),
                                page = dr.IsDBNull(28) ? "" : dr.GetValue(28),
                                istable = dr.IsDBNull(29) ? "" : dr.GetValue(29),
                                pagetable = dr.IsDBNull(30) ? "" : dr.GetValue(30),
                                error2301 = dr.IsDBNull(31) ? "" : dr.GetValue(31),
                                error2302 = dr.IsDBNull(32) ? "" : dr.GetValue(32),
                                supplierid1 = dr.IsDBNull(33) ? "" : dr.GetValue(33),
                                supplierid2 = dr.IsDBNull(34) ? "" : dr.GetValue(34),
                                vendor_tax_id = dr.IsDBNull(84) ? "" : dr.GetValue(84),
                                vendor_tax_name = dr.IsDBNull(85) ? "" : dr.GetValue(85),
                                vendor_branch_id = dr.IsDBNull(86) ? "" : dr.GetValue(86),

                                document_refrence_date = dr.IsDBNull(96) ? "" : dr.GetValue(96),
                                document_refrence_number = dr.IsDBNull(97) ? "" : dr.GetValue(97),
                                summary_job = dr.IsDBNull(98) ? "" : dr.GetValue(98),

                                doc_type_manually = dr.IsDBNull(99) ? "" : dr.GetValue(99),
                                doc_category_manually = dr.IsDBNull(100) ? "" : dr.GetValue(100),
                                confidence_manually = dr.IsDBNull(101) ? "" : dr.GetValue(101),
                                payment_date = dr.IsDBNull(102) ? "" : dr.GetValue(102),



                                UpdatedBy = dr.IsDBNull(35) ? "" : dr.GetValue(35),
                                UpdatedAt = dr.IsDBNull(36) ? "" : dr.GetValue(36),
                                UserCheckBy1 = !string.IsNullOrEmpty(UserCheckBy1?.ToString()) ? UserCheckBy1 : null,
                                DateCheck1 = !string.IsNullOrEmpty(DateCheck1?.ToString()) ? DateCheck1 : null,
                                UserCheckBy2 = !string.IsNullOrEmpty(UserCheckBy2?.ToString()) ? UserCheckBy2 : null,
                                DateCheck2 = !string.IsNullOrEmpty(DateCheck2?.ToString()) ? DateCheck2 : null,
                                UserCheckBy3 = !string.IsNullOrEmpty(UserCheckBy3?.ToString()) ? UserCheckBy3 : null,
                                DateCheck3 = !string.IsNullOrEmpty(DateCheck3?.ToString()) ? DateCheck3 : null,
                                UserCheckBy4 = !string.IsNullOrEmpty(UserCheckBy4?.ToString()) ? UserCheckBy4 : null,
                                DateCheck4 = !string.IsNullOrEmpty(DateCheck4?.ToString()) ? DateCheck4 : null,

                                // map field ใหม่สำหรับส่งเอกสารเบิกเงิน
                                fiscal_year = dr.IsDBNull(104) ? "" : dr.GetValue(104),
                                document_type_withdrawal = dr.IsDBNull(105) ? "" : dr.GetValue(105),
                                sap_code = dr.IsDBNull(106) ? "" : dr.GetValue(106),
                                beneficiary_type = dr.IsDBNull(107) ? "" : dr.GetValue(107),
                                division_code = dr.IsDBNull(108) ? "" : dr.GetValue(108),
                                department_code = dr.IsDBNull(109) ? "" : dr.GetValue(109),
                                payee_template_fill_code = dr.IsDBNull(110) ? "" : dr.GetValue(110),
                                vat_withholding_code = dr.IsDBNull(111) ? "" : dr.GetValue(111),
                                fi_posting_date = dr.IsDBNull(112) ? "" : dr.GetValue(112),
                                letter_number = dr.IsDBNull(113) ? "" : dr.GetValue(113),
                                letter_date = dr.IsDBNull(114) ? "" : dr.GetValue(114),
                                bank_type = dr.IsDBNull(115) ? "" : dr.GetValue(115),
                                bank_code = dr.IsDBNull(116) ? "" : dr.GetValue(116),
                                bank_account_number = dr.IsDBNull(117) ? "" : dr.GetValue(117),
                                payment_method = dr.IsDBNull(118) ? "" : dr.GetValue(118),
                                recipient_account_number = dr.IsDBNull(119) ? "" : dr.GetValue(119),
                            };
                            data.Add(obj);
                            no += 1;

                        }
                        dr.Close();


                        // The connection is closed before returning, and the finally check then
                        // skips a second close.
                        conn.Close();
                        return data;
                    }
                }
                finally
                {
                    if (conn.State != ConnectionState.Closed)
                        conn.Close();
                }
            }
        }

        /// <summary>
        /// Builds one history list item from a dynamically typed document, numbering it from a
        /// zero-based index; page 2 with page_size 10 and index 0 gives 11. Member access on doc is
        /// bound at run time, so a document lacking any member read here throws a
        /// RuntimeBinderException. Updated is null unless UpdatedBy is non-empty; the other entries
        /// always come from FormatLogInfo.
        /// </summary>
        private object ToHistoryItem(FilteredPaginationWithDate paging, dynamic doc, int index)
        {
            return new
            {
                no = (paging.page - 1) * (paging.page_size > 0 ? paging.page_size : 0) + index + 1,
                FileName = doc.FileName ?? "",
                UserScan = FormatLogInfo(doc.UserScan, doc.ScanAt),
                UserOcr = FormatLogInfo(doc.UserOcrBy, doc.OcrAt),
                Updated = !string.IsNullOrEmpty(doc.UpdatedBy) ? FormatLogInfo(doc.UpdatedBy, doc.UpdatedAt) : null,
                UserCheck1 = FormatLogInfo(doc.UserCheckBy1, doc.DateCheck1),
                UserCheck2 = FormatLogInfo(doc.UserCheckBy2, doc.DateCheck2)
            };
        }
    }
}

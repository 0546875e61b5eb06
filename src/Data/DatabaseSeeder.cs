/*
 * Fills two lookup tables in the EF Core context, the DocumentForm and TemplateCode sets, with
 * fixed starting rows when they are empty. The seeder keeps the context it is given. One
 * synchronous call to SeedInitialData checks each table separately and queues that table's
 * hard-coded rows only when the table holds no rows at all. It then commits everything with a
 * single SaveChanges. Rows are only ever added, never updated or removed, so a rerun against
 * populated tables changes neither of them.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Data
{
    /// <summary>
    /// The only state is the injected context, so a seeder is usable only while that context is
    /// alive. It decides what to insert only from whether a table is empty, never from which rows
    /// the table holds. It therefore cannot fill in one missing row in a table that already has
    /// data. A new entry added to either list below reaches only databases whose table is still
    /// empty when SeedInitialData runs.
    /// </summary>
    public class DatabaseSeeder
    {
        /// <summary>
        /// Used for both the emptiness checks and the inserts, and readonly, so every call on one
        /// seeder works against the same instance. Any() runs a database query, so entities this
        /// context holds as added but not yet saved do not make a table count as non-empty. Any
        /// other pending changes the caller left on this shared instance are committed by the
        /// SaveChanges at the end of SeedInitialData.
        /// </summary>
        private readonly ALSAVANDbContext _context;
        /// <summary>
        /// Takes the context from its caller without a null check. A null context therefore fails
        /// only later, with a NullReferenceException at the first Set call in SeedInitialData.
        /// </summary>
        public DatabaseSeeder(ALSAVANDbContext context)
        {
            // Stores the reference only. Nothing is queried or tracked until SeedInitialData runs,
            // so constructing a seeder makes no database round trip.
            _context = context;
        }
        /// <summary>
        /// Runs two independent blocks and then one save. Each block asks the database whether its
        /// table has any row, and only when the answer is no does it build its list and mark every
        /// entry as added. Example: on a fresh database both checks come back empty, 5 DocumentForm
        /// and 43 TemplateCode entities are queued, and SaveChanges writes 48 rows. If DocumentForm
        /// already holds one row and TemplateCode is empty, only the 43 codes are queued. If both
        /// hold rows, nothing is queued. Every round trip blocks the calling thread.
        /// </summary>
        public void SeedInitialData()
        {
            // The whole DocumentForm block depends on this one test. The table counts as seeded as
            // soon as it holds any row, whatever that row's Id, code or status. A table holding
            // only forms 1 and 3, for instance, gets none of the other three here. The test looks
            // at the database rather than at this list, and it is the only thing that stops a
            // rerun from inserting the same five Ids again.
            if (!_context.Set<DocumentForm>().Any())
            {
                // Five forms with Ids 1 through 5 and five distinct FormCode values. Description
                // is null for every form, unlike the TemplateCode entries below, which use an
                // empty string. Code reading Description must therefore handle null for these
                // rows. Every form gets the same status, the enum value whose underlying number is
                // 1, set by casting the number rather than by naming a member.
                List<DocumentForm> documentform = new List<DocumentForm>
                {
                    new DocumentForm()
                    {
                        // The Id is assigned here rather than left for the database to generate,
                        // so each form is stored under exactly the key written in this list.
                        // Changing a number here changes the key only on databases seeded
                        // afterwards; databases already seeded keep their old rows. The FormCode
                        // "CS" also appears as a Code in the TemplateCode list, but the two lists
                        // go to separate sets, so the shared text does not link the rows.
                        Id = 1,
                        FormCode = "CTKT",
                        FormName = "Mẫu chứng từ kết thúc",
                        Description = null,
                        Status = (EntityStatus)1
                    },
                    new DocumentForm()
                    {
                        Id = 2,
                        FormCode = "NH",
                        FormName = "Nhãn hộp",
                        Description = null,
                        Status = (EntityStatus)1
                    },
                    new DocumentForm()
                    {
                        Id = 3,
                        FormCode = "MHDNB",
                        FormName = "Mẫu hợp đồng nội bộ",
                        Description = null,
                        Status = (EntityStatus)1
                    },
                    new DocumentForm()
                    {
                        Id = 4,
                        FormCode = "MHDKTT",
                        FormName = "Mẫu hợp đồng kế toán thuế",
                        Description = null,
                        Status = (EntityStatus)1
                    },
                    new DocumentForm()
                    {
                        Id = 5,
                        FormCode = "CS",
                        FormName = "Chính sách",
                        Description = null,
                        Status = (EntityStatus)1
                    }
                };
                // Only marks the five forms as added in the change tracker; no SQL runs until the
                // SaveChanges at the end of the method. If building or adding the TemplateCode
                // entries below throws, these forms are therefore never written. The cast makes
                // the call use the IEnumerable overload of AddRange.
                _context.Set<DocumentForm>().AddRange((IEnumerable<DocumentForm>)documentform);
            }

            // Checked independently of the form table, so the two tables can be in different
            // states. For example, a database whose forms are present but whose template codes
            // table is empty gets all 43 codes on the next run, and its forms are left alone. As
            // with the forms, a single existing row of any kind skips the whole list.
            if (!_context.Set<TemplateCode>().Any())
            {
                // 43 template codes with explicit, non-contiguous Ids: 1 to 8, 12, 19 to 22, 24 to
                // 32 and 37 to 57. Every Code value is distinct, though some differ by only one
                // letter, such as "NK" and "NKy". Several Name values repeat under different
                // codes, for example the names of Ids 8 and 49, of Ids 7 and 50, and of Ids 12, 53
                // and 54. Lookups should therefore go by Code or Id, not by Name. FunctionStatus
                // is "1" and Description is an empty string for all 43.
                List<TemplateCode> templatecode = new List<TemplateCode>
                {
                    new TemplateCode()
                    {
                        // Ids 1 to 8 use the enum value with underlying number 0 as Status. From
                        // Id 12 on, every entry has Status 1. FunctionType is "2" for Ids 1 to 8,
                        // 12, 51 and 52, and "1" for all the others. DataType is "2" only for Ids
                        // 5 and 6. CompanyId is built two ways: new int?() has no value and new
                        // int?(0) holds zero. A filter on CompanyId equal to 0 therefore matches
                        // Ids 3, 4 and 12 onward but skips Ids 1, 2 and 5 to 8, whose value is
                        // null.
                        Id = 1,
                        Code = "SKH",
                        Name = "Số, ký hiệu",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(),
                        CreatedById = new long?(),
                        UpdatedById = new long?(),
                        CreatedBy = null,
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 2,
                        Code = "NT",
                        Name = "Ngày tháng",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(),
                        CreatedById = new long?(),
                        UpdatedById = new long?(),
                        CreatedBy = null,
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 3,
                        Code = "TLVTY",
                        Name = "Tên loại và trích yếu",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 4,
                        Code = "TG",
                        Name = "Tác giả",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 5,
                        Code = "BG",
                        Name = "Bản gốc/Bản chính",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "2",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(),
                        CreatedById = new long?(),
                        UpdatedById = new long?(),
                        CreatedBy = null,
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 6,
                        Code = "BS",
                        Name = "Bản sao",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "2",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(),
                        CreatedById = new long?(),
                        UpdatedById = new long?(),
                        CreatedBy = null,
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 7,
                        Code = "DM",
                        Name = "Độ mật",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(),
                        CreatedById = new long?(),
                        UpdatedById = new long?(),
                        CreatedBy = null,
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 8,
                        Code = "TS",
                        Name = "Trang số",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)0,
                        CompanyId = new int?(),
                        CreatedById = new long?(),
                        UpdatedById = new long?(),
                        CreatedBy = null,
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 12,
                        Code = "GC",
                        Name = "Ghi chú",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 19,
                        Code = "CD",
                        Name = "Chuyên đề",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 20,
                        Code = "TK",
                        Name = "Từ khóa",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 21,
                        Code = "CT",
                        Name = "Chú thích",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 22,
                        Code = "TTVL",
                        Name = "Tình trạng vật lý",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 24,
                        Code = "KH",
                        Name = "Ký hiệu văn bản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 25,
                        Code = "TTNDVB",
                        Name = "Trích yếu nội dung",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 26,
                        Code = "NN",
                        Name = "Ngôn ngữ",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 27,
                        Code = "CQBH",
                        Name = "Tác giả văn bản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 28,
                        Code = "NK",
                        Name = "Tên người ký văn bản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 29,
                        Code = "NKy",
                        Name = "Ngày, tháng, năm văn bản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 30,
                        Code = "TLVB",
                        Name = "Tên thể loại văn bản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 31,
                        Code = "LB",
                        Name = "Loại bản/Mức độ tin cậy",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 32,
                        Code = "CKS",
                        Name = "Chữ ký số",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(),
                        UpdatedById = new long?(1L),
                        CreatedBy = null,
                        UpdatedBy = "Admin Managers"
                    },
                    new TemplateCode()
                    {
                        Id = 37,
                        Code = "TP",
                        Name = "Tên phông",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 38,
                        Code = "MLS",
                        Name = "Mục lục số",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 39,
                        Code = "ĐVBQS",
                        Name = "Đơn vị bảo quản số",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 40,
                        Code = "TDHS",
                        Name = "Tiêu đề hồ sơ",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "3",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 41,
                        Code = "TDN",
                        Name = "Tiêu đề nhóm",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 42,
                        Code = "THBQ",
                        Name = "Thời hạn bảo quản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 43,
                        Code = "NBD",
                        Name = "Ngày bắt đầu",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 44,
                        Code = "NKT",
                        Name = "Ngày kết thúc",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 45,
                        Code = "TSTTHS",
                        Name = "Tổng số trang trong hồ sơ",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 46,
                        Code = "TSTL",
                        Name = "Tổng số tài liệu",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 47,
                        Code = "ST",
                        Name = "Số trang",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 48,
                        Code = "SVB",
                        Name = "Số văn bản",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 49,
                        Code = "TSSH",
                        Name = "Trang số",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 50,
                        Code = "DMSH",
                        Name = "Độ mật",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 51,
                        Code = "SH",
                        Name = "Số Hộp",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 52,
                        Code = "SHS",
                        Name = "Số Hồ sơ",
                        Description = "",
                        FunctionType = "2",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 53,
                        Code = "GCTL",
                        Name = "Ghi chú",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 54,
                        Code = "GCHS",
                        Name = "Ghi chú",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 55,
                        Code = "CS",
                        Name = "Cặp số hoặc kho, giá, cặp số",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 56,
                        Code = "MDDTL",
                        Name = "Mã định danh tài liệu",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    },
                    new TemplateCode()
                    {
                        Id = 57,
                        Code = "MCQ",
                        Name = "Mã cơ quan lưu trữ",
                        Description = "",
                        FunctionType = "1",
                        FunctionStatus = "1",
                        DataType = "1",
                        Status = (EntityStatus)1,
                        CompanyId = new int?(0),
                        CreatedById = new long?(1L),
                        UpdatedById = new long?(),
                        CreatedBy = "Admin Managers",
                        UpdatedBy = null
                    }
                };
                // The audit fields come in matching pairs. Where CreatedById or UpdatedById is 1,
                // the matching CreatedBy or UpdatedBy holds the same display string; where the Id
                // has no value, the name is null. No entry fills both pairs, and Ids 1, 2 and 5 to
                // 8 fill neither. This AddRange queues the 43 codes in the same change tracker as
                // any forms queued above, with the keys exactly as written, and sends nothing yet.
                _context.Set<TemplateCode>().AddRange((IEnumerable<TemplateCode>)templatecode);
            }
            // Sits outside both if blocks, so it runs on every call. When both tables were already
            // populated, it commits only changes the caller had already made on this shared
            // context, or nothing at all. When rows were queued, a successful save writes them and
            // leaves the entities tracked as unchanged. If it throws, the queued entities stay
            // tracked as added, so a later SaveChanges on the same context tries to insert them
            // again.
            _context.SaveChanges();
        }
    }
}

/*
 * Collects the enums shared across services: entity lifecycle, recognition and checking progress,
 * document kinds, permission actions, a user's role on a document and smaller option sets. An
 * alias has the same value as its base name, so a switch may list only one of them, and
 * Enum.ToString may print any name of the group; only the stored number identifies a state.
 */
namespace ALSAVAN.Shared.Common.Enums;

/// <summary>
/// Stored and compared as int. Where the code names one state under several spellings, those
/// names share one value.
/// </summary>
public static class ApiEnums
{
    /// <summary>
    /// AsyncGenericRepository.All hides rows with 97, 98 or 99, while ACTIVE and Closed rows stay
    /// visible.
    /// </summary>
    public enum EntityStatus
    {
        ACTIVE = 1, Active = ACTIVE, ACTIVED = ACTIVE,
        Closed = 2,
        /// <summary>Deactivated; hidden from All() like the deleted states.</summary>
        DECACTIVE = 97,
        TEMPORARY_DELETE = 98,
        DELETED = 99, Deleted = DELETED, Delete = DELETED,
    }

    /// <summary>
    /// DELETE has EntityStatus.DELETED's number 99 but is a separate type, so comparing the two
    /// needs a cast.
    /// </summary>
    public enum Status
    {
        DELETE = 99,
    }

    public enum StatusOcr
    {
        /// <summary>
        /// As value 0, NOTYET is what an unset StatusOcr field holds.
        /// </summary>
        NOTYET = 0, Yetstart = NOTYET, UNPROCESSED = NOTYET, noOcr = NOTYET,
        Waiting = 1, WAITING = Waiting,
        PROCESSING = 2, Inprocess = PROCESSING,
        SUCCESS = 3, Success = SUCCESS, COMPLETED = SUCCESS, Completed = SUCCESS, Finish = SUCCESS,
        done = SUCCESS, Done = SUCCESS, Processed = SUCCESS, Recognized = SUCCESS,
        ERROR = 4, Error = ERROR,
        FAILED = 5, Failed = FAILED,
        FILE_INVALID = 6,
        NotSupport = 7, NOT_SUPPORTED = NotSupport,
        NOT_DETECTED = 8,
        NotConfigure = 9,
        Cancel = 10,
        ModifiedMustReview = 11,
        THROUGH = 12,
        OcrYes = 13,
    }

    public enum StatusCheck
    {
        /// <summary>
        /// As value 0, NOTCHECK is the default of an unset field.
        /// </summary>
        NOTCHECK = 0, ChuaKiemTra = NOTCHECK, NOT_YET = NOTCHECK, Pending = NOTCHECK, CheckNo = NOTCHECK,
        Processing = 1,
        Done = 2, Checked = Done, Approved = Done,
    }

    public enum TypeDocument
    {
        NONE = 0,
        JsonGenaral = 1,
        File = 2,
        Folder = 3,
        SpecialFolder = 4,
        MergeFile = 5,
        Model = 6,
        Template = 7,
        Exel = 8,
        Word = 9,
        FileWord = 10,
        docx = 11,
        OCR = 12,
        Review = 13,
        Contracts = 14,
        Digitized = 15,
        SOHOA = 16,
        BIA = 17,
        MUCLUC = 18,
        MENHLET = 19,
        TOCEntry = 20,
        BlockRemoval = 21,
        CoverPage = 22,
        User_Manual = 23,
        ConcludeMeeting = 24,
        SoTheoDoi = 25,
        CongVanDen = 26,
        CongVanDi = 27,
    }

    public enum Action
    {
        /// <summary>
        /// The numbers 0, 1, 3, 5 and 6 are the ones Authorize defines, and BaseController appends
        /// this number after the function code when it checks the Permission claim.
        /// </summary>
        View = 0, VIEW = View, Read = View, R = View, Get = View,
        Add = 1, ADD = Add, Create = Add, CREATE = Add, CREATED = Add,
        Edit = 2, EDIT = Edit, edit = Edit, Update = Edit, UPDATE = Edit, Change = Edit,
        Delete = 3, D = Delete, Remove = Delete,
        Upload = 4, UPLOAD = Upload,
        Export = 5,
        IndentificationDocument = 6,
        Push = 7,
        Submit = 8,
        Assign = 9,
        Login = 10,
        Lock = 11,
        An = 12,
        Un = 13,
    }

    public enum DocumentUserType
    {
        /// <summary>
        /// No member has value 0, so an unset field of this type holds a number with no name.
        /// </summary>
        QuanTri = 1,
        NhapLieu = 2, Editor = NhapLieu,
        KiemTra1 = 3, CHECK1 = KiemTra1,
        KiemTra2 = 4, CHECK2 = KiemTra2,
        Xem = 5, Viewer = Xem,
        Role = 6,
        Users = 7,
        CREATED_BY_ME = 8,
    }

    public enum PermissionType
    {
        User = 1, USER = User, Personal = User,
        Role = 2,
    }

    public enum DateStoredOn
    {
        S3 = 1,
        Local = 2,
    }

    /// <summary>Rack, shelf, box.</summary>
    public enum TypeLocation
    {
        Rack = 1,
        Shelf = 2,
        Box = 3,
    }

    public enum FieldType
    {
        Text = 0,
        Number = 1,
        Date = 2,
    }

    /// <summary>1: new template, 2: already has a template, 3: document type analysed.</summary>
    public enum StatusActive
    {
        New = 1,
        HaveTemplate = 2,
        Analysed = 3,
    }

    public enum ArchiveType
    {
        Ocr = 1,
        NoOcr = 2,
    }

    public enum OcrStatusType
    {
        All = 0,
        NoRecognize = 1,
    }

    public enum StageDocument
    {
        PARAPH = 1,
        SIGNATURE = 2,
    }
}

/// <summary>
/// Declared at namespace level rather than inside ApiEnums, so a using static ApiEnums import does
/// not bring it in.
/// </summary>
public enum StatusCodeEnum
{
    BadRequest = 400,
}

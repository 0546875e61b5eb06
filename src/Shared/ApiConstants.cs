/*
 * Keeps the Vietnamese user-facing texts. Being const, they are compiled into the calling code, so
 * callers must be rebuilt to see a change, and UnitPriceService writes some of the same texts as
 * literals that this class does not touch.
 */
namespace ALSAVAN.Shared.Common.Constants;

public static class ApiConstants
{
    /// <summary>User-facing messages passed with Meta and CommonException.</summary>
    public static class MessageResource
    {
        public const string SUCCESS_200_MESSAGE = "Thành công!";
        public const string ADD_200_MESSAGE = "Thêm mới thành công!";
        public const string BAD_REQUEST_MESSAGE = "Yêu cầu không hợp lệ!";
        public const string UNAUTHORIZED_ERROR_MESSAGE = "Bạn không có quyền thực hiện chức năng này!";
        public const string NOT_FOUND_VIEW_MESSAGE = "Không tìm thấy dữ liệu!";
        public const string NOT_FOUND_UPDATE_MESSAGE = "Không tìm thấy dữ liệu cần cập nhật!";
        public const string NOT_FOUND_DELETE_MESSAGE = "Không tìm thấy dữ liệu cần xoá!";
        public const string FK_ERROR_MESSAGE = "Dữ liệu đang được sử dụng!";
        public const string ERROR_500_MESSAGE = "Đã có lỗi xảy ra!";
    }
}

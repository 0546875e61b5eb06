namespace ALSAVAN.Ocr.Api.Persistence.Helpers;

/// <summary>
/// Takes the first word of a note.
/// </summary>
public static class NoteHelper
{
    public static string GetFirstTextFromNote(string note)
    {
        if (string.IsNullOrEmpty(note))
            return string.Empty;

        // Trim để loại bỏ khoảng trắng đầu/cuối
        note = note.Trim();

        // Định nghĩa các ký tự phân cách
        char[] delimiters = new char[] { '-', '|', ':', ';', ' ' };

        // Tìm vị trí ký tự phân cách đầu tiên
        int firstIndex = note.IndexOfAny(delimiters);

        if (firstIndex == -1)
        {
            // Không có ký tự phân cách, trả về toàn bộ note
            return note;
        }

        // Trả về phần đầu tiên
        return note.Substring(0, firstIndex).Trim();
    }
}

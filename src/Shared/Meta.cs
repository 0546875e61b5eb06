/*
 * Holds a status code and message; when built empty, the code is 0 and the message null.
 */
namespace ALSAVAN.Shared.Common.ViewModels.Common;

public class Meta
{
    public int error_code { get; set; }
    public string error_message { get; set; }

    public Meta()
    {
    }

    public Meta(int error_code, string error_message)
    {
        this.error_code = error_code;
        this.error_message = error_message;
    }
}

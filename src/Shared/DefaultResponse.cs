namespace ALSAVAN.Shared.Common.ViewModels.Common;

/// <summary>
/// The envelope every service method returns: a status (meta), the payload (data) and, for pages,
/// the total row count (metadata).
/// </summary>
public class DefaultResponse
{
    public Meta meta { get; set; }
    public dynamic data { get; set; }
    public object metadata { get; set; }

    public DefaultResponse Success(object data, string message)
    {
        this.data = data;
        meta = new Meta(200, message);
        return this;
    }

    public DefaultResponse Error(string message)
    {
        meta = new Meta(500, message);
        return this;
    }
}

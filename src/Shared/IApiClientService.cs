namespace ALSAVAN.Shared.Common.Interfaces.Helpers;

/// <summary>JSON calls to the other services of the platform (search index).</summary>
public interface IApiClientService
{
    /// <summary>Posts the body as JSON and reads the answer as T (default when the call fails).</summary>
    Task<T> PostAsync<T>(string url, object body);

    /// <summary>GET {url}?customer_id=&amp;query=&amp;size= and reads the answer as T.</summary>
    Task<T> GetSearchAsync<T>(string url, int companyId, string query, int size);
}

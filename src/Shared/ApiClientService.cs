/*
 * Wraps an injected HttpClient for JSON calls. PostAsync sends the body serialized with
 * Newtonsoft.Json and GetSearchAsync builds a query string; both hand the reply to ReadAsync,
 * which returns default(T) instead of throwing when the status is not a success or the body is
 * blank.
 */
using System.Text;
using Newtonsoft.Json;

namespace ALSAVAN.Shared.Common.Interfaces.Helpers;

public class ApiClientService : IApiClientService
{
    private readonly HttpClient _httpClient;

    public ApiClientService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<T> PostAsync<T>(string url, object body)
    {
        var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content);
        return await ReadAsync<T>(response);
    }

    public async Task<T> GetSearchAsync<T>(string url, int companyId, string query, int size)
    {
        // The query text is escaped and null becomes empty; companyId and size are integers and go
        // in unchanged.
        var requestUri = $"{url}?customer_id={companyId}&query={Uri.EscapeDataString(query ?? "")}&size={size}";
        using var response = await _httpClient.GetAsync(requestUri);
        return await ReadAsync<T>(response);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            return default;
        var json = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
    }
}

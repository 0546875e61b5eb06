using System.Net;

namespace Api.Tests;

public class AccessTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public AccessTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task A_call_without_a_token_is_refused()
    {
        var response = await _factory.CreateClient().GetAsync("/api/cms/ArchivalFonds/GetByPage?page=1&page_size=10");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}

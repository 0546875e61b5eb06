/*
 * Checks the two access gates: a request with no bearer token gets 401, and a token holding only
 * the right QLKLT:0 can list fonds but gets 403 on a save.
 */
using System.Net;
using System.Net.Http.Json;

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

    [Fact]
    public async Task A_caller_without_the_right_to_the_action_is_refused()
    {
        var viewer = await _factory.ClientFor(3, new[] { "QLKLT:0" });
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/cms/ArchivalFonds/GetByPage?page=1&page_size=10")).StatusCode);

        // The list call above passes first, so this 403 comes from the missing right for the
        // action and not from the token.
        var response = await viewer.PostAsJsonAsync("/api/cms/ArchivalFonds/SaveData", new { fondNumber = "P", fondName = "P" });
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal(403, (await response.ReadEnvelope()).code);
    }
}

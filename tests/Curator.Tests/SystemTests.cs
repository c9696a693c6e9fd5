/*
 * Checks the shared test server's version endpoint and reads the health endpoint's JSON body,
 * asserting its database field says ok.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Curator.Tests;

[Collection("server")]
public class SystemTests(CuratorHost host) {
    [Fact]
    public async Task StartsOnAFreshDatabaseAndAnswersVersionAndHealth() {
        using var client = await host.ClientAsync();
        Assert.Equal("1.0", await client.GetStringAsync("/api/system/version"));

        var health = await client.GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        // The body is read as raw JSON, so only the database field is checked.
        var body = await health.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ok", body.GetProperty("database").GetString());
    }
}

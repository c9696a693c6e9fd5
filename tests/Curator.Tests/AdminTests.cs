/*
 * Integration tests that run against the shared host of the "server" collection and drive
 * Curator's HTTP API through admin, user and API-key clients that the host hands out. They cover
 * four areas: settings validation and secret storage, scoped API keys used over the MCP endpoint,
 * per-user preferences, and control of background jobs. Each test checks status codes first. It
 * then reads the resulting state back through the API or, for the stored secret, straight from
 * CuratorDbContext.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Curator.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Curator.Tests;

[Collection("server")]
public class AdminTests(CuratorHost host) {
    /// <summary>
    /// Reads the whole settings list and picks the one entry for the key; Single throws, and so
    /// fails the test, if the key is missing or listed twice.
    /// </summary>
    private static async Task<JsonElement> Setting(HttpClient admin, string key) =>
        (await admin.GetFromJsonAsync<JsonElement[]>("/api/settings"))!.Single(s => s.GetProperty("key").GetString() == key);

    [Fact]
    public async Task SettingsAreValidatedBeforeSavingAndSecretsStayHidden() {
        using var admin = await host.AdminAsync();

        // One bad value rejects the whole request.
        var bad = await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> {
            ["claims.consolidationTopK"] = 7, ["clustering.autoMergeThreshold"] = 3 });
        // A valid topK sent next to an out-of-range threshold shows that validation runs before
        // anything is saved: the error text starts with the bad key, and topK still reports source
        // "default" afterwards.
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.StartsWith("clustering.autoMergeThreshold: ", await bad.Content.ReadAsStringAsync());
        Assert.Equal("default", (await Setting(admin, "claims.consolidationTopK")).GetProperty("source").GetString());

        // Model ids are checked against the provider's lists.
        var unknownModel = await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> { ["embedding.model"] = "acme/none" });
        Assert.Equal(HttpStatusCode.BadRequest, unknownModel.StatusCode);

        var ok = await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> {
            ["claims.consolidationTopK"] = 7, ["market.eodhd.apiKey"] = "eodhd-secret-value" });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var topK = await Setting(admin, "claims.consolidationTopK");
        Assert.Equal(("override", 7), (topK.GetProperty("source").GetString(), topK.GetProperty("value").GetInt32()));
        // The API reports a secret only through isSet with a null value, and the stored row is
        // then read directly to show the plaintext is not kept in the database either.
        var secret = await Setting(admin, "market.eodhd.apiKey");
        Assert.True(secret.GetProperty("isSet").GetBoolean());
        Assert.Equal(JsonValueKind.Null, secret.GetProperty("value").ValueKind);
        // The context is resolved inside a fresh scope of the server's provider, so it is disposed
        // with that scope when the block ends.
        using (var scope = host.Factory.Services.CreateScope()) {
            var stored = await scope.ServiceProvider.GetRequiredService<CuratorDbContext>().Settings.SingleAsync(s => s.Key == "market.eodhd.apiKey");
            Assert.DoesNotContain("eodhd-secret-value", stored.Value);
        }

        // Deleting the override answers 204, after which the setting falls back to source
        // "default" with its default value of 5.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/settings/claims.consolidationTopK")).StatusCode);
        topK = await Setting(admin, "claims.consolidationTopK");
        Assert.Equal(("default", 5), (topK.GetProperty("source").GetString(), topK.GetProperty("value").GetInt32()));
    }

    [Fact]
    public async Task ApiKeysAuthenticateUntilRevokedAndOnlyForTheirScope() {
        using var admin = await host.AdminAsync();
        // Two keys are created: an "mcp" key that is used and later revoked, and an "el" key that
        // must be refused at /mcp because its scope is wrong.
        var created = await (await admin.PostAsJsonAsync("/api/api-keys", new { name = "mcp test", scope = "mcp" })).Content.ReadFromJsonAsync<JsonElement>();
        var secret = created.GetProperty("secret").GetString()!;
        var id = created.GetProperty("key").GetProperty("id").GetString();
        var el = (await (await admin.PostAsJsonAsync("/api/api-keys", new { name = "el test", scope = "el" })).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("secret").GetString()!;
        // The key listing must not repeat the secret, which is returned only in the creation
        // response.
        Assert.DoesNotContain(secret, await admin.GetStringAsync("/api/api-keys"));

        var tables = await McpAsync(secret, "list_tables", new { });
        Assert.Contains(Text(tables).EnumerateArray(), t => t.GetProperty("name").GetString() == "story");
        // Blob columns come back as a size placeholder rather than as bytes: x'0102' is two bytes,
        // hence "<blob 2 bytes>" in the second column of the first row.
        var rows = await McpAsync(secret, "query", new { sql = "SELECT 1 AS one, x'0102' AS b;" });
        Assert.Equal("<blob 2 bytes>", Text(rows).GetProperty("rows")[0][1].GetString());
        foreach (var refused in new[] { "DELETE FROM story", "PRAGMA user_version", "SELECT 1; SELECT 2" }) {
            var answer = await McpAsync(secret, "query", new { sql = refused });
            Assert.True(answer.TryGetProperty("isError", out var isError) && isError.GetBoolean(), refused);
        }

        // A valid key of the wrong scope gives 403, while the mcp key gives 401 once revoked, so
        // revocation takes effect on the very next request.
        Assert.Equal(HttpStatusCode.Forbidden, (await PostMcpAsync(el, "list_tables", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/api-keys/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostMcpAsync(secret, "list_tables", new { })).StatusCode);
    }

    /// <summary>
    /// Tool results carry their payload as JSON text in the first content item, so that text is
    /// parsed a second time to reach the tables or rows.
    /// </summary>
    private static JsonElement Text(JsonElement result) =>
        JsonDocument.Parse(result.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;

    private async Task<HttpResponseMessage> PostMcpAsync(string key, string tool, object arguments) {
        using var client = await host.ClientAsync();
        // A JSON-RPC tools/call envelope whose id is fixed at 1, because each request stands alone
        // on a new client.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments } }),
        };
        request.Headers.Add("X-Api-Key", key);
        // Both Accept types are listed, as the MCP streamable HTTP transport expects the client to
        // accept either plain JSON or an event stream.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        return await client.SendAsync(request);
    }

    private async Task<JsonElement> McpAsync(string key, string tool, object arguments) {
        var response = await PostMcpAsync(key, tool, arguments);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        // When the reply is an event stream, the first "data:" line holds the JSON-RPC message and
        // [5..] cuts off that prefix; a plain JSON body has no such line and is parsed whole.
        var data = text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("data:"))?[5..] ?? text;
        return JsonDocument.Parse(data).RootElement.GetProperty("result");
    }

    [Fact]
    public async Task PreferencesAreReplacedSetAndDeletedWithinTheirLimits() {
        using var user = await host.UserAsync("prefs-user");
        // The first PUT sets the whole map; its status is not asserted, and only its effect is
        // checked by the GET at the end.
        await user.PutAsJsonAsync("/api/me/preferences", new Dictionary<string, object> { ["theme"] = "dark", ["pageSize"] = 20 });
        Assert.Equal(HttpStatusCode.NoContent, (await user.PutAsJsonAsync("/api/me/preferences/pageSize", 50)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await user.DeleteAsync("/api/me/preferences/theme")).StatusCode);
        // A 17000-character value is expected to exceed the preference size limit, so the note key
        // is refused and never stored.
        var tooLong = await user.PutAsJsonAsync("/api/me/preferences/note", new string('x', 17000));
        Assert.Equal(HttpStatusCode.BadRequest, tooLong.StatusCode);

        var stored = await user.GetFromJsonAsync<Dictionary<string, JsonElement>>("/api/me/preferences");
        // Only pageSize survives: theme was deleted, note was refused, and the value is 50 from
        // the single-key PUT rather than 20 from the first map.
        Assert.Equal(["pageSize"], stored!.Keys);
        Assert.Equal(50, stored["pageSize"].GetInt32());
    }

    [Fact]
    public async Task BackgroundJobsAreListedTriggeredAndOnlyFailedOnesRequeued() {
        using var admin = await host.AdminAsync();
        var overview = await admin.GetFromJsonAsync<JsonElement>("/api/background-jobs");
        Assert.Contains(overview.GetProperty("recurring").EnumerateArray(), job => job.GetProperty("id").GetString() == "sweep-pending");

        // An unknown recurring id gives 404, while triggering the known sweep-pending job enqueues
        // a run and answers 202 with its job id.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/background-jobs/recurring/nope/trigger", null)).StatusCode);
        var started = await admin.PostAsync("/api/background-jobs/recurring/sweep-pending/trigger", null);
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var jobId = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString();

        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/background-jobs/999999/requeue", null)).StatusCode);
        // The freshly triggered job has not failed, so requeueing it is refused with 409 and
        // deleting it is refused with 409 as well, whereas an id that does not exist gives 404.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync($"/api/background-jobs/{jobId}/requeue", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync($"/api/background-jobs/{jobId}")).StatusCode);
    }
}

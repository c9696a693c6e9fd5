using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Curator.Tests;

/// <summary>
/// One Curator server for the whole run, started as Program.Main joins it (its appsettings, a
/// temporary database), with the loopback stand-ins in place of the outside services. Hangfire
/// keeps global state, so every test that needs the server shares this one.
/// </summary>
public sealed class CuratorHost : IAsyncLifetime {
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private WebApplication _standIns = null!;
    private WebApplication _files = null!;
    public WebApplicationFactory<Curator.Server.Program> Factory { get; private set; } = null!;
    public string StandInUrl { get; private set; } = null!;
    public string DataPath { get; } = Directory.CreateTempSubdirectory("curator-tests-").FullName;

    /// <summary>Serves the files of the tests' data folder (feeds, article pages) on loopback.</summary>
    public string FilesUrl { get; private set; } = null!;

    public async Task InitializeAsync() {
        StandInUrl = $"http://127.0.0.1:{FreePort()}";
        _standIns = Curator.StandIns.StandIns.Build([], StandInUrl);
        await _standIns.StartAsync();
        FilesUrl = $"http://127.0.0.1:{FreePort()}";
        var files = WebApplication.CreateBuilder();
        files.WebHost.UseUrls(FilesUrl);
        _files = files.Build();
        _files.UseStaticFiles(new StaticFileOptions {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "data")),
            ServeUnknownFileTypes = true,
        });
        await _files.StartAsync();

        // Program reads its configuration while building, so the settings go in as environment
        // variables, which the builder reads first.
        var settings = new Dictionary<string, string> {
            ["ConnectionStrings__DataBase"] = $"Filename={DataPath}/curator.db",
            ["Jobs__Database"] = $"{DataPath}/hangfire.db",
            ["DataProtection__KeysPath"] = $"{DataPath}/keys",
            ["Authentication__Oidc__Authority"] = $"{StandInUrl}/oidc/",
            ["Authentication__Oidc__Audience"] = "curator",
            ["Authentication__Oidc__RequireHttpsMetadata"] = "false",
            ["Hosts__openrouter.ai"] = $"{StandInUrl}/openrouter",
            ["Hosts__api.coingecko.com"] = $"{StandInUrl}/coingecko",
            ["Hosts__yfapi.net"] = $"{StandInUrl}/yfapi",
            ["Hosts__api.binance.com"] = $"{StandInUrl}/binance",
            ["Hosts__eodhd.com"] = $"{StandInUrl}/eodhd",
        };
        foreach (var (key, value) in settings) {
            Environment.SetEnvironmentVariable(key, value);
        }
        Factory = new WebApplicationFactory<Curator.Server.Program>()
            .WithWebHostBuilder(builder => builder.UseEnvironment("Development").ConfigureTestServices(FastJobs));
        Factory.CreateClient().Dispose();
    }

    /// <summary>
    /// Jobs start within about a second: the job storage polls its queue and the job server its
    /// schedule every second instead of every 15 s, with eight workers, so that versions posted
    /// together are enriched together.
    /// </summary>
    private void FastJobs(IServiceCollection services) {
        services.AddSingleton<JobStorage>(provider => {
            // Program's Hangfire configuration (filters, activator) runs first; this storage then takes its storage's place.
            provider.GetRequiredService<IGlobalConfiguration>();
            return JobStorage.Current = new SQLiteStorage($"{DataPath}/hangfire.db", new SQLiteStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) });
        });
        foreach (var server in services.Where(service => service.ServiceType == typeof(IHostedService)
            && service.ImplementationFactory?.Method.ReturnType == typeof(BackgroundJobServerHostedService)).ToList()) {
            services.Remove(server);
        }
        services.AddHangfireServer(options => {
            options.WorkerCount = 8;
            options.SchedulePollingInterval = TimeSpan.FromSeconds(1);
        });
    }

    public async Task DisposeAsync() {
        await Factory.DisposeAsync();
        await _standIns.DisposeAsync();
        await _files.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try {
            Directory.Delete(DataPath, true);
        } catch (IOException) {
        }
    }

    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    /// <summary>A client signed in through a token of the OIDC stand-in (no token when roles is empty and sub null).</summary>
    public async Task<HttpClient> ClientAsync(string? sub = null, string? name = null, params string[] roles) {
        var client = Factory.CreateClient();
        if (sub is not null) {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(sub, name, roles));
        }
        return client;
    }

    public Task<HttpClient> AdminAsync() => ClientAsync("admin-1", "Ada Admin", "administrator");

    public Task<HttpClient> UserAsync(string sub = "user-1") => ClientAsync(sub, "Uma User", "user");

    public async Task<string> TokenAsync(string sub, string? name, params string[] roles) {
        using var http = new HttpClient();
        var query = $"sub={Uri.EscapeDataString(sub)}" + (name is null ? "" : $"&name={Uri.EscapeDataString(name)}")
            + string.Concat(roles.Select(role => $"&role={Uri.EscapeDataString(role)}"));
        var answer = await http.GetFromJsonAsync<JsonElement>($"{StandInUrl}/oidc/token?{query}");
        return answer.ValueKind == JsonValueKind.String ? answer.GetString()! : answer.GetProperty("access_token").GetString()!;
    }

    /// <summary>
    /// Lets the LLM jobs run against the OpenRouter stand-in, with similarity thresholds that fit
    /// its word-based embeddings.
    /// </summary>
    public async Task EnableLlmAsync() {
        using var admin = await AdminAsync();
        var response = await admin.PutAsJsonAsync("/api/settings", new Dictionary<string, object> {
            ["openrouter.apiKey"] = "stand-in-key",
            ["clustering.autoMergeThreshold"] = 0.8,
            ["clustering.adjudicationThreshold"] = 0.3,
            ["claims.consolidationThreshold"] = 0.5,
            ["thread.dedupAdjudicationThreshold"] = 0.5,
            ["summary.debounce"] = "00:00:01",
        });
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Creates the news source (once) and an el key, and posts the items through the ingestion API.</summary>
    public async Task<JsonElement> IngestAsync(string source, params object[] items) {
        using var admin = await AdminAsync();
        await admin.PostAsJsonAsync("/api/sources", new { key = source, kind = "news", fetcher = "rss", enabled = true,
            config = new { url = $"{FilesUrl}/{source}.xml" } });
        var key = (await (await admin.PostAsJsonAsync("/api/api-keys", new { name = source, scope = "el" })).Content.ReadFromJsonAsync<JsonElement>(Json))
            .GetProperty("secret").GetString()!;
        using var el = Factory.CreateClient();
        el.DefaultRequestHeaders.Add("X-Api-Key", key);
        var response = await el.PostAsJsonAsync("/api/items", new { source, items });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>(Json);
    }

    /// <summary>Connects to the live hub as the given user and collects the topics it is sent.</summary>
    public async Task<(HubConnection Connection, ConcurrentBag<string> Topics)> ConnectLiveAsync(string sub, string role) {
        var token = await TokenAsync(sub, sub, role);
        var topics = new ConcurrentBag<string>();
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Factory.Server.BaseAddress, "api/live"), options => {
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => Factory.Server.CreateHandler();
                options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        connection.On<string[]>("changed", changed => {
            foreach (var topic in changed) topics.Add(topic);
        });
        await connection.StartAsync();
        return (connection, topics);
    }

    /// <summary>Polls until the condition holds, failing after the timeout.</summary>
    public static async Task WaitForAsync(Func<Task<bool>> condition, int seconds = 60) {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition()) {
            Assert.True(DateTime.UtcNow < until, "timed out waiting");
            await Task.Delay(250);
        }
    }

    private static int FreePort() {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<CuratorHost>;

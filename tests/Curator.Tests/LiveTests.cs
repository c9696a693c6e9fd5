using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace Curator.Tests;

[Collection("server")]
public class LiveTests(CuratorHost host) {
    private async Task<(HubConnection Connection, ConcurrentBag<string> Topics)> ConnectAsync(string sub, string role) {
        var token = await host.TokenAsync(sub, sub, role);
        var topics = new ConcurrentBag<string>();
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Factory.Server.BaseAddress, "api/live"), options => {
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => host.Factory.Server.CreateHandler();
                options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        connection.On<string[]>("changed", changed => {
            foreach (var topic in changed) topics.Add(topic);
        });
        await connection.StartAsync();
        return (connection, topics);
    }

    [Fact]
    public async Task ChangesReachEveryClientAndJobsOnlyAdministrators() {
        var (admin, adminTopics) = await ConnectAsync("live-admin", "administrator");
        var (user, userTopics) = await ConnectAsync("live-user", "user");
        await using var _ = admin;
        await using var __ = user;

        // Ingesting an item publishes the stats topic; running a job publishes jobs.
        await host.IngestAsync("live-feed", new { externalId = "l-1", url = "http://localhost/l-1", title = "Live item" });
        using var client = await host.AdminAsync();
        await client.PostAsync("/api/background-jobs/recurring/sweep-pending/trigger", null);

        await CuratorHost.WaitForAsync(() => Task.FromResult(userTopics.Contains("stats") && adminTopics.Contains("jobs")), 20);
        Assert.DoesNotContain("jobs", userTopics);
    }
}

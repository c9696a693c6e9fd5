
/*
 * Checks that live topics reach connections by role: an administrator and a user each open a live
 * connection, an ingest and a job trigger publish topics, and only the administrator's connection
 * receives the jobs topic.
 */
namespace Curator.Tests;

[Collection("server")]
public class LiveTests(CuratorHost host) {
    [Fact]
    public async Task ChangesReachEveryClientAndJobsOnlyAdministrators() {
        var (admin, adminTopics) = await host.ConnectLiveAsync("live-admin", "administrator");
        var (user, userTopics) = await host.ConnectLiveAsync("live-user", "user");
        await using var _ = admin;
        await using var __ = user;

        // Ingesting an item publishes the stats topic; running a job publishes jobs.
        await host.IngestAsync("live-feed", new { externalId = "l-1", url = "http://localhost/l-1", title = "Live item" });
        using var client = await host.AdminAsync();
        await client.PostAsync("/api/background-jobs/recurring/sweep-pending/trigger", null);

        await CuratorHost.WaitForAsync(() => Task.FromResult(userTopics.Contains("stats") && adminTopics.Contains("jobs")), 20);
        // This is checked only after the wait, so by then the jobs topic has already reached the
        // administrator's connection.
        Assert.DoesNotContain("jobs", userTopics);
    }
}

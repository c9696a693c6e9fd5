using Hangfire.Dashboard;

namespace Curator.Server.Jobs;

/// <summary>
/// Local-only access to the Hangfire dashboard until there is a real UI (design/08-security.md):
/// loopback socket only, and no Cloudflare header (cloudflared connects over loopback).
/// </summary>
public class LocalDashboardAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var request = context.GetHttpContext();
        var remote = request.Connection.RemoteIpAddress;
        // Both checks are needed: a request forwarded by cloudflared also arrives over loopback,
        // and only the CF-Connecting-IP header tells it apart.
        return remote is not null
            && System.Net.IPAddress.IsLoopback(remote)
            && !request.Request.Headers.ContainsKey("CF-Connecting-IP");
    }
}

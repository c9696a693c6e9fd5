using Hangfire.Dashboard;

namespace Curator.Server.Jobs;

/// <summary>
/// Local-only access to the Hangfire dashboard until there is a real UI:
/// loopback socket only, and no Cloudflare header (cloudflared connects over loopback).
/// </summary>
public class LocalDashboardAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var httpContext = context.GetHttpContext();
        var remote = httpContext.Connection.RemoteIpAddress;
        // Both checks are needed: a request forwarded by cloudflared also arrives over loopback,
        // and only the CF-Connecting-IP header tells it apart.
        return remote is not null
            && System.Net.IPAddress.IsLoopback(remote)
            && !httpContext.Request.Headers.ContainsKey("CF-Connecting-IP");
    }
}

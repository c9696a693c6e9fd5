using Microsoft.AspNetCore.SignalR;

namespace Curator.Server.Live;

/// <summary>
/// The push channel of the portal: clients never call methods, they only
/// receive topics — coarse invalidation hints refetched over HTTP — on the changed event, and
/// subscribe to the ones they show. Only the server publishes, through ILiveNotifier (the job
/// filter plus the notifier service).
/// </summary>
public class LiveHub : Hub
{
    public const string Path = "/api/live";
    public const string AdministratorsGroup = "administrators";
    public const string ChangedMethod = "changed";

    public override async Task OnConnectedAsync()
    {
        // Group membership is fixed at connect time; a role change takes effect only after
        // reconnecting.
        if (Context.User?.IsInRole("administrator") ?? false)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, AdministratorsGroup);
        }

        await base.OnConnectedAsync();
    }
}

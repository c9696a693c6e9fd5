using System.Globalization;

using Cloud.Dralenex.Shared.Web.Services;

namespace Curator.Server.Services;

/// <summary>
/// Periodically checks whether a newer server version exists and installs it.
/// </summary>
internal class UpdaterService(IConfiguration configuration) :
	SelfHostedUpdaterServiceBase(configuration["UpdaterManifestUri"]!, Decimal.Parse(configuration["Version"]!, CultureInfo.InvariantCulture), "./Updates", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")), "Curator.Server"),
	IHostedService
{
	/// <summary>
	/// Cancels when StopAsync is called
	/// </summary>
	private CancellationTokenSource? stoppingCts;

	/// <summary>
	/// Background task execution
	/// </summary>
	private Task? executingTask;

	/// <inheritdoc />
	protected override async Task ReconfigureAndRestartAsync(String unzipPath, String version, CancellationToken cancellationToken) =>
		await base.ReconfigureAndRestartAsync(Path.Combine(unzipPath, "server"), version, cancellationToken);

	/// <summary>
	/// Starts the update loop of the base service
	/// </summary>
	public Task StartAsync(CancellationToken cancellationToken)
	{
		// Link our API CancellationToken to the service's version
		this.stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		// Store the task we're executing
		this.executingTask = this.ExecuteAsync(this.stoppingCts.Token);

		// And return it
		return Task.CompletedTask;
	}

	/// <summary>
	/// Waits for completion
	/// </summary>
	public async Task StopAsync(CancellationToken cancellationToken)
	{
		// Stop called without start
		if (this.executingTask == null)
		{
			// Nothing was started, so there is no token to cancel.
			return;
		}

		// Cancel is in try so the wait in finally still runs if a cancellation callback throws.
		try
		{
			// Signal cancellation to the executing method
			this.stoppingCts!.Cancel();
		}
		finally
		{
			// Wait until the task completes or the stop token triggers
			await Task.WhenAny(this.executingTask, Task.Delay(Timeout.Infinite, cancellationToken));
		}
	}
}

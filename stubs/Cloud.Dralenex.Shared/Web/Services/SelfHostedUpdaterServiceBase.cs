// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): a self-hosted updater. It polls
// a JSON manifest ({"version": "1.2", "url": "package.zip"}, url relative to the manifest), and
// when the manifest names a newer version it downloads the zip, unpacks it under the updates
// folder and installs it. Restarting the service is the host's job; this only logs it.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace Cloud.Dralenex.Shared.Web.Services;

public abstract class SelfHostedUpdaterServiceBase(
    string manifestUri,
    decimal version,
    string updatesPath,
    string installPath,
    string name
) {
    /// <summary>How long to wait between two looks at the manifest.</summary>
    protected virtual TimeSpan PollInterval => TimeSpan.FromHours(1);

    private static readonly HttpClient Http = new();

    protected async Task ExecuteAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                await CheckAsync(cancellationToken);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                return;
            } catch (Exception exception) {
                Console.Error.WriteLine($"{name}: update check failed: {exception.Message}");
            }
            try {
                await Task.Delay(PollInterval, cancellationToken);
            } catch (OperationCanceledException) {
                return;
            }
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken) {
        var manifestAddress = new Uri(manifestUri);
        using var manifest = JsonDocument.Parse(await Http.GetStringAsync(manifestAddress, cancellationToken));
        var offered = manifest.RootElement.GetProperty("version").GetString()!;
        if (decimal.Parse(offered, CultureInfo.InvariantCulture) <= version) {
            return;
        }
        var package = new Uri(manifestAddress, manifest.RootElement.GetProperty("url").GetString()!);
        Directory.CreateDirectory(updatesPath);
        var zipPath = Path.Combine(updatesPath, $"{name}-{offered}.zip");
        await using (var zip = File.Create(zipPath)) {
            await using var download = await Http.GetStreamAsync(package, cancellationToken);
            await download.CopyToAsync(zip, cancellationToken);
        }
        var unzipPath = Path.Combine(updatesPath, $"{name}-{offered}");
        if (Directory.Exists(unzipPath)) {
            Directory.Delete(unzipPath, true);
        }
        ZipFile.ExtractToDirectory(zipPath, unzipPath);
        await ReconfigureAndRestartAsync(unzipPath, offered, cancellationToken);
    }

    /// <summary>Copies the unpacked version into the install folder.</summary>
    protected virtual Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken) {
        foreach (var file in Directory.EnumerateFiles(unzipPath, "*", SearchOption.AllDirectories)) {
            var target = Path.Combine(installPath, Path.GetRelativePath(unzipPath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        Console.WriteLine($"{name}: version {version} installed into {installPath}; the host restarts the service.");
        return Task.CompletedTask;
    }
}

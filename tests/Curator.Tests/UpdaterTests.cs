using System.Diagnostics;

namespace Curator.Tests;

[Collection("server")]
public class UpdaterTests(CuratorHost host) {
    [Fact]
    public async Task ANewerVersionIsDownloadedAndCopiedIntoTheInstallFolder() {
        // The install folder is two levels above the binaries, so the server runs from a copy of
        // them in a temporary folder, never inside the checkout.
        var root = Directory.CreateTempSubdirectory("curator-updater-").FullName;
        var bin = Path.Combine(root, "install", "app", "bin");
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories)) {
            var relative = Path.GetRelativePath(AppContext.BaseDirectory, file);
            if (relative.StartsWith("Lingua") || relative.StartsWith("data")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(bin, relative))!);
            File.Copy(file, Path.Combine(bin, relative));
        }
        // Port 0 lets the system choose a free port, so the child cannot clash with the fixture's
        // servers.
        var start = new ProcessStartInfo("dotnet", ["Curator.Server.dll", "--urls", "http://127.0.0.1:0"]) { WorkingDirectory = bin };
        // Paths under root keep the child off the fixture's shared SQLite and Hangfire files.
        start.Environment["ConnectionStrings__DataBase"] = $"Filename={root}/curator.db";
        start.Environment["Jobs__Database"] = $"{root}/hangfire.db";
        start.Environment["DataProtection__KeysPath"] = $"{root}/keys";
        start.Environment["UpdaterManifestUri"] = $"{host.StandInUrl}/updates/manifest.json?version=2.0";
        // A culture whose decimal separator is a comma still reads the configured version "1.0".
        start.Environment["LC_ALL"] = "de_DE.UTF-8";
        using var server = Process.Start(start)!;
        try {
            var installed = Path.Combine(root, "install", "VERSION.txt");
            // The install folder is root/install, two levels above bin.
            await CuratorHost.WaitForAsync(() => Task.FromResult(File.Exists(installed)), 90);
            Assert.Equal("2.0", (await File.ReadAllTextAsync(installed)).Trim());
            Assert.True(Directory.Exists(Path.Combine(bin, "Updates", "Curator.Server-2.0", "server")));
        } finally {
            // The whole process tree is ended before deleting root, which still holds its files.
            server.Kill(true);
            await server.WaitForExitAsync();
            Directory.Delete(root, true);
        }
    }
}

// Stands in for the update server the self-hosted updater polls (Curator's UpdaterManifestUri,
// e.g. http://127.0.0.1:PORT/updates/manifest.json?version=2.0): the manifest
// {"version": X, "url": "package.zip?version=X"} (url relative to the manifest) and the package,
// a zip built on the fly holding server/VERSION.txt with the version. X defaults to "99.0".
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Curator.StandIns;

public static class Updates
{
    public static void Map(RouteGroupBuilder updates)
    {
        updates.MapGet("/manifest.json", (HttpRequest request) =>
            Version(request) is { } version
                ? Results.Json(new { version, url = "package.zip?version=" + Uri.EscapeDataString(version) })
                : Results.Json(new { error = "version must be a decimal number such as 2.1" }, statusCode: 400));

        updates.MapGet("/package.zip", (HttpRequest request) =>
        {
            if (Version(request) is not { } version)
                return Results.Json(new { error = "version must be a decimal number such as 2.1" }, statusCode: 400);
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                using var writer = new StreamWriter(zip.CreateEntry("server/VERSION.txt").Open(), new UTF8Encoding(false));
                writer.Write(version);
            }
            return Results.File(buffer.ToArray(), "application/zip", $"curator-{version}.zip");
        });
    }

    /// <summary>The version asked for; the updater compares it as a decimal, so it must be one.</summary>
    static string? Version(HttpRequest request)
    {
        var version = request.Query["version"] is { Count: > 0 } asked ? asked.ToString() : "99.0";
        return decimal.TryParse(version, NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? version : null;
    }
}

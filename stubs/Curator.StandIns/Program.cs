// Stands in for every outside service Curator calls, on one loopback server: each real service
// lives behind a path prefix (/oidc/, /openrouter/, /coingecko/, /yfapi/, /binance/, /eodhd/,
// /updates/) and keeps its own paths and query strings below it. Nothing is canned: every answer
// is computed from the request.
namespace Curator.StandIns;

public static class StandIns
{
    /// <summary>Builds the stand-in server listening on <paramref name="url"/> (e.g.
    /// http://127.0.0.1:5099). State (the OIDC signing key) belongs to the returned app.</summary>
    public static WebApplication Build(string[] args, string url)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<OidcKey>();

        var app = builder.Build();
        Oidc.Map(app.MapGroup("/oidc"));
        OpenRouter.Map(app.MapGroup("/openrouter/api/v1"));
        Market.Map(app);
        Updates.Map(app.MapGroup("/updates"));
        return app;
    }
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        var index = Array.IndexOf(args, "--urls");
        var url = index >= 0 && index + 1 < args.Length ? args[index + 1] : "http://127.0.0.1:5099";
        await StandIns.Build(args, url).RunAsync();
    }
}

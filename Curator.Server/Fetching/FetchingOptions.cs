namespace Curator.Server.Fetching;

/// <summary>Settings of the "fetch" client and the feed and page downloads (section "Fetching").</summary>
public class FetchingOptions
{
    /// <summary>Time allowed for one request; must be positive.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    public string UserAgent { get; set; } = "Curator/1.0";

    /// <summary>Largest feed document read, in bytes.</summary>
    public long MaxFeedBytes { get; set; } = 5 * 1024 * 1024;

    /// <summary>Largest article page read, in bytes.</summary>
    public long MaxPageBytes { get; set; } = 5 * 1024 * 1024;

    /// <summary>Article pages fetched at once for one feed.</summary>
    public int PageConcurrency { get; set; } = 4;
}

namespace Curator.Server.Live;

/// <summary>
/// Live topic names: what clients subscribe to, what the invalidations
/// name.
/// </summary>
public static class LiveTopics
{
    public const string Stats = "stats";
    public const string Stories = "stories";
    public const string Threads = "threads";
    public const string Instruments = "instruments";
    public const string Jobs = "jobs";

    /// <summary>
    /// Per-entity topics carry the public id, e.g. "thread:" followed by the Guid, so clients can
    /// subscribe to one thread only.
    /// </summary>
    public static string Thread(Guid threadPublicId) => $"thread:{threadPublicId}";

    public static string Quotes(Guid instrumentPublicId) => $"quotes:{instrumentPublicId}";
}

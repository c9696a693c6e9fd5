namespace Curator.Server.Live;

// Wakes the live screens. A producer (ingest, cluster) ticks the topics it just
// moved; the hub fans the ticks out to whoever is listening.
public interface ILiveNotifier
{
    /// <summary>
    /// A params collection, so callers may pass one topic, several, or a ready sequence.
    /// </summary>
    void Publish(params IEnumerable<string> topics);
}

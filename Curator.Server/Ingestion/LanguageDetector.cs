using Lingua;

namespace Curator.Server.Ingestion;

/// <summary>
/// Detects the language of an item from its text (Lingua, offline statistical models that the
/// package copies beside the binaries under Lingua/LanguageModels).
/// </summary>
public static class LanguageDetector
{
    /// <summary>The first characters suffice for a language; longer bodies only cost time.</summary>
    private const int MaxSampleLength = 4000;

    // Built once: the models are loaded lazily and shared; detection is thread-safe.
    private static readonly Lazy<Lingua.LanguageDetector> _detector =
        new(() => LanguageDetectorBuilder.FromAllSpokenLanguages().Build());

    /// <summary>
    /// The ISO 639-1 code (lowercase, e.g. "en") of the given texts taken together, or null when
    /// there is no text or the language cannot be told.
    /// </summary>
    public static string? Detect(IEnumerable<string?> texts)
    {
        var sample = string.Join("\n", texts.Where(text => !string.IsNullOrWhiteSpace(text)));
        if (sample.Length == 0)
        {
            return null;
        }

        if (sample.Length > MaxSampleLength)
        {
            sample = sample[..MaxSampleLength];
        }

        var language = _detector.Value.DetectLanguageOf(sample);
        return language == Language.Unknown ? null : LanguageInfo.IsoCode6391(language).ToString().ToLowerInvariant();
    }
}

/*
 * Holds the dot-joined keys of the database-backed settings and a seed-ordered list of definitions
 * that fix each key's type, secrecy, required flag and constraints. Find looks keys up through a
 * private dictionary built from that list when the type initializes. Model-id settings share
 * ModelError: the single-model validator checks one string, and the list validator reports the
 * first failing entry.
 */
namespace Curator.Server.Settings;

/// <summary>
/// Well-known setting keys and the definitions that seed them. Model IDs are
/// OpenRouter slugs (vendor/model).
/// </summary>
public static class SettingKeys
{
  public const string OpenRouterApiKey = "openrouter.apiKey";

  /// <summary>
  /// Each llm.model.* key takes a StringList whose entries are each checked by ModelError; only the
  /// default list is required.
  /// </summary>
  public const string LlmModelDefault = "llm.model.default";
  public const string LlmModelAdjudication = "llm.model.adjudication";
  public const string LlmModelExtraction = "llm.model.extraction";
  public const string LlmModelConsolidation = "llm.model.consolidation";
  public const string LlmModelSummary = "llm.model.summary";
  /// <summary>
  /// Only the strings in LlmReasoningLevels are accepted; Check rejects any other string with a
  /// message listing them.
  /// </summary>
  public const string LlmReasoning = "llm.reasoning";

  public const string EmbeddingModel = "embedding.model";
  public const string ContentLanguage = "content.language";

  /// <summary>
  /// Thresholds are Numbers bounded inclusively to [0, 1], so 1.0 passes and 1.01 fails with "must
  /// be &lt;= 1".
  /// </summary>
  public const string ClusteringAutoMergeThreshold = "clustering.autoMergeThreshold";
  public const string ClusteringAdjudicationThreshold = "clustering.adjudicationThreshold";
  /// <summary>
  /// Duration settings are JSON strings read by TimeSpan.Parse with the invariant culture, so
  /// "01:30:00" is 90 minutes; zero or negative spans are rejected.
  /// </summary>
  public const string StoryLifetime = "story.lifetime";

  public const string ClaimsConsolidationThreshold = "claims.consolidationThreshold";
  /// <summary>
  /// An Integer from 1 to 100 inclusive; a non-integral JSON number such as 2.5 fails to parse.
  /// </summary>
  public const string ClaimsConsolidationTopK = "claims.consolidationTopK";

  public const string SummaryDebounce = "summary.debounce";

  public const string MarketRoutingStrategy = "market.routingStrategy";
  public const string MarketTaskLease = "market.taskLease";
  /// <summary>
  /// Accepts 1 to 36500 days.
  /// </summary>
  public const string MarketBackfillDays = "market.backfillDays";

  /// <summary>
  /// Unlike the other integer settings, 0 is allowed here, with 1200 as the upper bound.
  /// </summary>
  public const string RetentionItemBodyMonths = "retention.itemBodyMonths";

  /// <summary>
  /// Both market keys are secret but optional.
  /// </summary>
  public const string MarketEodhdApiKey = "market.eodhd.apiKey";
  public const string MarketYfapiApiKey = "market.yfapi.apiKey";

  public const string ThreadIdleClosure = "thread.idleClosure";
  public const string ThreadBackfillWindow = "thread.backfillWindow";
  public const string ThreadDedupAutoThreshold = "thread.dedupAutoThreshold";
  public const string ThreadDedupAdjudicationThreshold = "thread.dedupAdjudicationThreshold";

  public const string LiveFlushInterval = "live.flushInterval";

  /// <summary>Reasoning effort levels accepted by llm.reasoning.</summary>
  public static readonly IReadOnlyCollection<string> LlmReasoningLevels = new[]
  {
    "off", "minimal", "low", "medium", "high"
  };

  /// <summary>All known settings, in seed order.</summary>
  public static readonly IReadOnlyList<SettingDefinition> All = new[]
  {
    new SettingDefinition
    {
      // This is the only setting that is both secret and required.
      Key = OpenRouterApiKey,
      Type = SettingType.String,
      IsSecret = true,
      IsRequired = true
    },

    new SettingDefinition { Key = LlmModelDefault, Type = SettingType.StringList, IsRequired = true, Validate = ValidateModelList },
    new SettingDefinition { Key = LlmModelAdjudication, Type = SettingType.StringList, Validate = ValidateModelList },
    new SettingDefinition { Key = LlmModelExtraction, Type = SettingType.StringList, Validate = ValidateModelList },
    new SettingDefinition { Key = LlmModelConsolidation, Type = SettingType.StringList, Validate = ValidateModelList },
    new SettingDefinition { Key = LlmModelSummary, Type = SettingType.StringList, Validate = ValidateModelList },
    new SettingDefinition { Key = LlmReasoning, Type = SettingType.String, AllowedValues = LlmReasoningLevels },

    new SettingDefinition
    {
      Key = EmbeddingModel,
      Type = SettingType.String,
      IsRequired = true,
      Validate = ValidateModel
    },
    new SettingDefinition { Key = ContentLanguage, Type = SettingType.String },

    new SettingDefinition { Key = ClusteringAutoMergeThreshold, Type = SettingType.Number, Min = 0, Max = 1 },
    new SettingDefinition { Key = ClusteringAdjudicationThreshold, Type = SettingType.Number, Min = 0, Max = 1 },
    new SettingDefinition { Key = StoryLifetime, Type = SettingType.Duration },

    new SettingDefinition { Key = ClaimsConsolidationThreshold, Type = SettingType.Number, Min = 0, Max = 1 },
    new SettingDefinition { Key = ClaimsConsolidationTopK, Type = SettingType.Integer, Min = 1, Max = 100 },

    new SettingDefinition { Key = SummaryDebounce, Type = SettingType.Duration },

    new SettingDefinition
    {
      Key = MarketRoutingStrategy,
      Type = SettingType.String,
      AllowedValues = new[] { "free-first", "priority", "round-robin" }
    },
    new SettingDefinition { Key = MarketTaskLease, Type = SettingType.Duration },
    new SettingDefinition { Key = MarketBackfillDays, Type = SettingType.Integer, Min = 1, Max = 36500 },

    new SettingDefinition { Key = RetentionItemBodyMonths, Type = SettingType.Integer, Min = 0, Max = 1200 },

    new SettingDefinition { Key = MarketEodhdApiKey, Type = SettingType.String, IsSecret = true },
    new SettingDefinition { Key = MarketYfapiApiKey, Type = SettingType.String, IsSecret = true },

    new SettingDefinition { Key = ThreadIdleClosure, Type = SettingType.Duration },
    new SettingDefinition { Key = ThreadBackfillWindow, Type = SettingType.Duration },
    new SettingDefinition { Key = ThreadDedupAutoThreshold, Type = SettingType.Number, Min = 0, Max = 1 },
    new SettingDefinition { Key = ThreadDedupAdjudicationThreshold, Type = SettingType.Number, Min = 0, Max = 1 },

    new SettingDefinition { Key = LiveFlushInterval, Type = SettingType.Duration }
  };

  /// <summary>
  /// The ordinal comparer makes lookups case-sensitive, so "LLM.model.default" is unknown; a
  /// duplicate key in All would make ToDictionary throw during type initialization.
  /// </summary>
  private static readonly Dictionary<string, SettingDefinition> _byKey =
    All.ToDictionary(definition => definition.Key, StringComparer.Ordinal);

  /// <summary>Definition for a dot-joined key, or null for an unknown key.</summary>
  public static SettingDefinition? Find(string key) => key != null && _byKey.TryGetValue(key, out SettingDefinition? definition) ? definition : null;

  /// <summary>
  /// The cast holds because Parse runs Validate only after it has produced a string for a String
  /// setting.
  /// </summary>
  private static string? ValidateModel(object value) => ModelError((string)value);

  /// <summary>
  /// FirstOrDefault stops at the first non-null error, so ["a/b", "x", "y"] reports only 'x'.
  /// </summary>
  private static string? ValidateModelList(object value) =>
    ((string[])value).Select(ModelError).FirstOrDefault(error => error != null);

  /// <summary>
  /// Checks run in order and the first failure wins, so "openrouter-latest" fails the slash check,
  /// not the alias check.
  /// </summary>
  private static string? ModelError(string model)
  {
    // A bare name such as "gpt-4" has no vendor part.
    if (!model.Contains('/'))
    {
      return $"'{model}' is not an OpenRouter model id (vendor/model)";
    }
    // The match ignores case, so "OpenRouter/auto" is rejected too.
    if (model.StartsWith("openrouter/", StringComparison.OrdinalIgnoreCase))
    {
      return $"'{model}' is a router, not a specific model";
    }
    // For example "vendor/model-latest" is rejected, while "vendor/model-2" passes.
    if (model.EndsWith("-latest", StringComparison.OrdinalIgnoreCase))
    {
      return $"'{model}' is an alias, not a specific model";
    }
    return null;
  }
}

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Curator.Server.Settings;

namespace Curator.Server.Llm;

/// <summary>
/// Chat Completions and embeddings against OpenRouter's OpenAI-compatible surface
/// (https://openrouter.ai/docs/api/reference/overview). The key (openrouter.apiKey)
/// is read through <see cref="ISettings"/>.
/// </summary>
public class OpenRouterClient(
    IHttpClientFactory _httpClientFactory,
    ISettings _settings,
    ILogger<OpenRouterClient> _logger) : IOpenRouterClient
{
    /// <summary>Named http client, configured to BaseUrl in Program.</summary>
    public const string HttpClientName = "openrouter";

    /// <summary>OpenRouter's OpenAI-compatible API root; the embedding model is namespaced (e.g. openai/text-embedding-3-small).</summary>
    public const string BaseUrl = "https://openrouter.ai/api/v1/";

    /// <summary>The catalogue moves no faster than OpenRouter adds models; one fetch serves an hour of matching requests.</summary>
    private static readonly TimeSpan _catalogLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the snake_case usage fields
    /// are mapped by attribute below.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        // Providers reject explicit nulls in optional fields; omit them instead.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        // Enums travel as our lowercase tokens, not .NET member names.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Null until the first successful fetch; a failed fetch leaves the previous entry, stale or
    /// not, in place.
    /// </summary>
    private static (DateTime FetchedAt, IReadOnlyList<OpenRouterModel> Models)? _catalog;
    private static (DateTime FetchedAt, IReadOnlyList<string> Models)? _embeddingCatalog;

    /// <inheritdoc />
    public bool IsConfigured => _settings.IsSet("openrouter.apiKey");

    /// <inheritdoc />
    public async Task<IReadOnlyList<float[]>> EmbedAsync(string model, IReadOnlyList<string> inputs, CancellationToken cancellationToken)
    {
        // An empty input list returns without a request, so it needs no key and costs nothing.
        if (inputs.Count == 0)
            return [];

        using var request = CreateRequest(HttpMethod.Post, "embeddings");
        request.Content = JsonContent.Create(new { model, input = inputs }, options: _json);
        using var response = await SendAsync(request, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<EmbeddingResponse>(_json, cancellationToken)
            ?? throw new LlmResponseException("Empty embedding response.");

        // A count mismatch would shift every vector onto the wrong text, so a short or padded
        // answer fails here instead of being returned.
        if (body.Data is null || body.Data.Count != inputs.Count)
            throw new LlmResponseException($"Expected {inputs.Count} embeddings, got {body.Data?.Count ?? 0}.");

        // Items are sorted by their reported index before returning, so the vector at position i
        // belongs to inputs[i] whatever order the provider answers in.
        return body.Data
            .OrderBy(item => item.Index)
            .Select(item => item.Embedding)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<LlmResult<T>> CompleteAsync<T>(LlmRequest llm, CancellationToken cancellationToken)
    {
        // The payload reads Models[0] and the result falls back to it, so an empty chain is
        // refused before any request.
        if (llm.Models.Count == 0)
            throw new InvalidOperationException($"No model configured for task '{llm.Task}'.");

        var reasoning = await ReasoningFor(llm.Models, cancellationToken);
        var payload = ChatPayload<T>(llm, reasoning);

        using var request = CreateRequest(HttpMethod.Post, "chat/completions");
        // The payload is a JsonObject already, so it is sent as its own JSON text rather than
        // re-serialized through the options.
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await SendAsync(request, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<ChatResponse>(_json, cancellationToken)
            ?? throw new LlmResponseException("Empty chat response.");

        var content = body.Choices?.FirstOrDefault()?.Message?.Content;

        if (string.IsNullOrWhiteSpace(content))
            throw new LlmResponseException($"No content from {body.Model ?? "?"} for task '{llm.Task}'.");

        T result;
        try
        {
            // Fences are stripped before parsing; content that is still not JSON becomes an
            // LlmResponseException carrying the JsonException.
            result = JsonSerializer.Deserialize<T>(StripFences(content), _json);
        }
        catch (JsonException ex)
        {
            throw new LlmResponseException($"Invalid JSON from {body.Model} for task '{llm.Task}'.", ex);
        }

        // Deserializing the literal null yields a null result with no exception, so it is rejected
        // separately.
        if (result is null)
            throw new LlmResponseException($"Null result from {body.Model} for task '{llm.Task}'.");

        // Missing usage counts as zero tokens rather than failing a call whose answer already
        // parsed.
        var usage = new LlmUsage(
            PromptTokens: body.Usage?.PromptTokens ?? 0,
            CompletionTokens: body.Usage?.CompletionTokens ?? 0,
            // OpenRouter bills reasoning tokens inside completion_tokens; the
            // breakdown is the only place their size shows.
            ReasoningTokens: body.Usage?.CompletionTokensDetails?.ReasoningTokens ?? 0);

        _logger.LogInformation(
            "LLM {Task} ({Prompt}) answered by {Model}: {PromptTokens} prompt + {CompletionTokens} completion tokens, of which {ReasoningTokens} reasoning.",
            llm.Task, llm.Prompt.Id, body.Model, usage.PromptTokens, usage.CompletionTokens, usage.ReasoningTokens);

        // The reported model is preferred because a fallback may have answered; the first
        // configured model stands in only when the response omits it.
        return new LlmResult<T>(result, body.Model ?? llm.Models[0], usage);
    }

    /// <summary>
    /// The chat-completions body for one request: the whole fallback chain, the answer
    /// schema, and the reasoning intent. Public so the tests assert on the payload the
    /// provider actually receives, not only on the argument handed to <see cref="CompleteAsync{T}"/>.
    /// </summary>
    public static JsonObject ChatPayload<T>(LlmRequest llm, string? reasoning)
    {
        var payload = new JsonObject
        {
            ["model"] = llm.Models[0],
            ["models"] = new JsonArray(llm.Models.Select(model => (JsonNode)model).ToArray()),
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = llm.Prompt.System },
                new JsonObject { ["role"] = "user", ["content"] = llm.User }),
            ["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = llm.Prompt.Name,
                    ["strict"] = true,
                    ["schema"] = SchemaOf<T>()
                }
            },
            ["provider"] = new JsonObject { ["require_parameters"] = true }
        };

        // Absent, the call asks nothing: the model decides. Sent only for a level this
        // task's whole chain declares it accepts.
        if (reasoning is not null)
            payload["reasoning"] = reasoning == "off"
                ? new JsonObject { ["enabled"] = false }
                : new JsonObject
                {
                    ["effort"] = reasoning,
                    // Thinking can run into the thousands of tokens: useless to us, and what
                    // makes curation turns slow. OpenRouter keeps it out of the answer.
                    ["exclude"] = true
                };

        return payload;
    }

    /// <summary>
    /// The llm.reasoning level the configuration asks for, when every model of the chain accepts
    /// it. A request never mixes levels: one that lifts the reasoning set on its second
    /// model reasons differently than tested.
    /// </summary>
    private async Task<string?> ReasoningFor(IReadOnlyList<string> models, CancellationToken cancellationToken)
    {
        var level = _settings.Get<string>("llm.reasoning");
        // An empty or absent setting means no reasoning field at all, and the catalogue is not
        // fetched.
        if (string.IsNullOrEmpty(level))
            return null;

        // An unavailable catalogue leaves the reasoning to the model default.
        IReadOnlyList<OpenRouterModel> catalog;
        try
        {
            catalog = await GetModelsAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "OpenRouter model list unavailable: reasoning left to the model default.");
            return null;
        }

        // The list holds the models that block reasoning; a single entry is enough to send
        // nothing, so a chain of three with one non-reasoning model goes out without a reasoning
        // field.
        var blocking = models.Where(model =>
        {
            var known = catalog.FirstOrDefault(entry => entry.Id == model);
            // A model missing from the catalogue counts the same as one that does not list
            // "reasoning": an unknown id never lets the level through.
            return known is null || !known.SupportedParameters.Contains("reasoning");
        }).ToList();

        if (blocking.Count > 0)
        {
            _logger.LogDebug(
                "Reasoning not sent: {Models} do not declare it.",
                string.Join(", ", blocking));
            return null;
        }

        return level;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OpenRouterModel>> GetModelsAsync(CancellationToken cancellationToken)
    {
        // One fetch an hour serves every completion and settings request.
        if (_catalog is { } cached && DateTime.UtcNow - cached.FetchedAt < _catalogLifetime)
            return cached.Models;

        // The catalogue fetch carries no Authorization header; it does not go through
        // CreateRequest and so does not require the key.
        var client = _httpClientFactory.CreateClient(HttpClientName);
        var body = await client.GetFromJsonAsync<ModelsResponse>("models", _json, cancellationToken);
        // Models without supported_parameters get an empty list, so they count as not accepting
        // reasoning.
        var models = (body?.Data ?? []).Select(model => new OpenRouterModel(model.Id, model.SupportedParameters ?? [])).ToList();
        // The cache is static and shared by all instances; concurrent misses may each fetch, and
        // the last write wins, which is harmless as both lists come from the same endpoint.
        _catalog = (DateTime.UtcNow, models);
        return models;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetEmbeddingModelsAsync(CancellationToken cancellationToken)
    {
        // The catalogue moves no faster than OpenRouter adds models: one fetch serves an
        // hour of settings requests.
        if (_embeddingCatalog is { } cached && DateTime.UtcNow - cached.FetchedAt < _catalogLifetime)
            return cached.Models;

        var client = _httpClientFactory.CreateClient(HttpClientName);
        var body = await client.GetFromJsonAsync<ModelsResponse>("embeddings/models", _json, cancellationToken);
        // Only ids are kept for embedding models; their parameters play no part here.
        var models = (body?.Data ?? []).Select(model => model.Id).ToList();
        _embeddingCatalog = (DateTime.UtcNow, models);
        return models;
    }

    /// <summary>
    /// The JSON schema of the answer type, for OpenRouter's strict response_format.
    /// Strict mode wants every object closed and every property listed as required;
    /// defaulted constructor parameters export as optional, hence the transform.
    /// Only objects that declare `properties` are closed; a bare `"type": "object"`
    /// node is left untouched.
    /// </summary>
    public static JsonNode SchemaOf<T>()
    {
        var options = new JsonSchemaExporterOptions
        {
            TreatNullObliviousAsNonNullable = true,
            TransformSchemaNode = (_, node) =>
            {
                // Only nodes that carry a properties object get closed. additionalProperties=false
                // plus every key listed as required is what strict mode demands; a record with two
                // properties, one defaulted, still exports both names in required.
                if (node is JsonObject obj && obj["properties"] is JsonObject properties)
                {
                    obj["additionalProperties"] = false;
                    obj["required"] = new JsonArray(properties.Select(property => (JsonNode)property.Key).ToArray());
                }

                return node;
            }
        };

        return JsonSchemaExporter.GetJsonSchemaAsNode(_json, typeof(T), options);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // Checked for every request built here, so embeddings and chat fail with the same
        // exception when the key is unset.
        if (!IsConfigured)
            throw new OpenRouterNotConfiguredException();

        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Get<string>("openrouter.apiKey"));
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        var response = await client.SendAsync(request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before disposing, since the provider's reason is only in the
            // content; it is cut to 500 characters to keep the exception message bounded.
            var detail = await response.Content.ReadAsStringAsync(cancellationToken);
            response.Dispose();
            throw new HttpRequestException($"OpenRouter {(int)response.StatusCode}: {Truncate(detail, 500)}", null, response.StatusCode);
        }

        return response;
    }

    /// <summary>
    /// Models wrap structured output in a markdown fence even under json_schema
    /// response_format - strict at the request is not guaranteed at the answer.
    /// </summary>
    private static string StripFences(string content)
    {
        var text = content.Trim();

        if (text.StartsWith("```"))
        {
            var firstNewline = text.IndexOf('\n');
            var closingFence = text.LastIndexOf("```", StringComparison.Ordinal);

            // Both conditions are needed: without a newline after the opening fence, or without a
            // distinct closing fence, the text is left as it was and the JSON parse decides. For
            // "```json\n{..}\n```" the slice keeps "{..}\n", which the parser accepts.
            if (firstNewline > 0 && closingFence > firstNewline)
                text = text[(firstNewline + 1)..closingFence];
        }

        return text;
    }

    private static string Truncate(string value, int length) =>
        value.Length <= length ? value : value[..length];

    private sealed record EmbeddingResponse(List<EmbeddingItem> Data);
    private sealed record EmbeddingItem(int Index, float[] Embedding);

    private sealed record ChatResponse(string? Model, List<ChatChoice>? Choices, ChatUsage? Usage);
    private sealed record ChatChoice(ChatMessage? Message);
    private sealed record ChatMessage(string? Content);
    private sealed record ChatUsage(
        [property: JsonPropertyName("prompt_tokens")] int PromptTokens,
        [property: JsonPropertyName("completion_tokens")] int CompletionTokens,
        [property: JsonPropertyName("completion_tokens_details")] CompletionTokensDetails? CompletionTokensDetails);
    private sealed record CompletionTokensDetails([property: JsonPropertyName("reasoning_tokens")] int? ReasoningTokens);

    private sealed record ModelsResponse(List<ModelItem>? Data);
    /// <summary>
    /// Id is required by the catalogue records; a missing supported_parameters field deserializes
    /// to null and is replaced by an empty list.
    /// </summary>
    private sealed record ModelItem(string Id, [property: JsonPropertyName("supported_parameters")] List<string>? SupportedParameters);
}

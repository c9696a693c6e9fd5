// Stands in for OpenRouter's OpenAI-compatible API (https://openrouter.ai/api/v1/, here
// /openrouter/api/v1/): chat completions with structured JSON answers, embeddings, and the two
// model lists (/models for chat models, /embeddings/models). Models: standin/chat (structured
// outputs and reasoning), standin/chat-plain (neither), standin/embed (256 dimensions) and
// standin/embed-small (64 dimensions). Other well-formed "vendor/model" ids are served like
// standin/chat (or standin/embed) but are not listed; an id without a slash or containing
// "unknown" or "xxx" is not a valid model.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Curator.StandIns;

public static class OpenRouter
{
    public const string ChatModel = "standin/chat";
    public const string PlainChatModel = "standin/chat-plain";
    public const string EmbeddingModel = "standin/embed";
    public const string SmallEmbeddingModel = "standin/embed-small";

    static readonly Dictionary<string, string[]> ChatModels = new()
    {
        [ChatModel] = ["max_tokens", "temperature", "top_p", "stop", "seed", "response_format", "structured_outputs", "reasoning", "include_reasoning"],
        [PlainChatModel] = ["max_tokens", "temperature", "top_p", "stop", "seed"],
    };

    static readonly Dictionary<string, int> EmbeddingModels = new() { [EmbeddingModel] = 256, [SmallEmbeddingModel] = 64 };

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/models", () => Results.Json(new
        {
            data = ChatModels.Select(model => ModelEntry(model.Key, "text->text", "text", model.Value)),
        }));

        api.MapGet("/embeddings/models", () => Results.Json(new
        {
            data = EmbeddingModels.Keys.Select(id => ModelEntry(id, "text->embeddings", "embeddings", ["dimensions", "encoding_format"])),
        }));

        api.MapPost("/embeddings", async (HttpRequest request) =>
        {
            if (Unauthorized(request) is { } denied) return denied;
            var body = await ReadBody(request);
            var model = body?["model"]?.GetValue<string>() ?? "";
            // Any well-formed id outside the chat list is served, at 256 dimensions when unlisted,
            // whereas OpenRouter answers only for models it actually offers.
            if (!WellFormed(model) || ChatModels.ContainsKey(model))
                return Error(400, $"{model} is not a valid embedding model ID");
            List<string> inputs = body!["input"] switch
            {
                JsonArray array => [.. array.Select(item => item?.GetValue<string>() ?? "")],
                JsonValue single => [single.GetValue<string>()],
                _ => [],
            };
            if (inputs.Count == 0) return Error(400, "input must be a non-empty string or array of strings");
            var dimensions = EmbeddingModels.GetValueOrDefault(model, 256);
            return Results.Json(new
            {
                @object = "list",
                model,
                data = inputs.Select((input, index) => new { @object = "embedding", index, embedding = Embed(input, dimensions) }),
                usage = new { prompt_tokens = inputs.Sum(Text.WordCount), total_tokens = inputs.Sum(Text.WordCount) },
            });
        });

        api.MapPost("/chat/completions", async (HttpRequest request) =>
        {
            if (Unauthorized(request) is { } denied) return denied;
            var body = await ReadBody(request);
            if (body?["messages"] is not JsonArray messages) return Error(400, "messages is required");

            var responseFormat = body["response_format"] as JsonObject;
            var requireParameters = body["provider"]?["require_parameters"]?.GetValue<bool>() == true;
            var effort = body["reasoning"]?["effort"]?.GetValue<string>();
            var chain = body["models"] is JsonArray models
                ? models.Select(model => model?.GetValue<string>() ?? "").ToList()
                : [body["model"]?.GetValue<string>() ?? ""];
            var wellFormed = chain.Where(WellFormed).ToList();
            if (wellFormed.Count == 0) return Error(400, $"{chain.FirstOrDefault()} is not a valid model ID");
            // With require_parameters only a model declaring what the request uses may answer,
            // as OpenRouter routes; the first one that can, in chain order, answers.
            var model = wellFormed.FirstOrDefault(id => !requireParameters || Supports(id, responseFormat, body["reasoning"]));
            if (model is null) return Error(404, "No endpoints found that can handle the requested parameters.");

            string Content(string role) => string.Join("\n", messages
                .Where(message => message?["role"]?.GetValue<string>() == role)
                .Select(message => message!["content"] switch
                {
                    JsonValue text => text.GetValue<string>(),
                    JsonArray parts => string.Join("\n", parts.Select(part => part?["text"]?.GetValue<string>() ?? "")),
                    _ => "",
                }));
            var system = Content("system");
            var user = Content("user");

            // The content is computed from the request's own words, not by a language model. A
            // json_schema request is filled by ChatAnswers from the user text and the schema,
            // json_object wraps the first three user sentences, and anything else returns those
            // sentences as plain text.
            string content;
            if (responseFormat?["type"]?.GetValue<string>() == "json_schema" && responseFormat["json_schema"] is JsonObject jsonSchema)
            {
                var answer = ChatAnswers.Answer(jsonSchema["name"]?.GetValue<string>() ?? "", user, jsonSchema["schema"]);
                content = answer?.ToJsonString() ?? "null";
            }
            else if (responseFormat?["type"]?.GetValue<string>() == "json_object")
                content = new JsonObject { ["answer"] = string.Join(" ", Text.Sentences(user).Take(3)) }.ToJsonString();
            else
                content = string.Join(" ", Text.Sentences(user).Take(3));

            var promptTokens = Text.WordCount(system) + Text.WordCount(user);
            // Reasoning is billed inside the completion tokens, more of it for a higher effort.
            var reasoningTokens = effort switch { "high" => promptTokens, "medium" => promptTokens / 2, "low" or "minimal" => promptTokens / 4, _ => 0 };
            var completionTokens = Text.WordCount(content) + reasoningTokens;
            return Results.Json(new
            {
                id = "gen-" + Guid.NewGuid().ToString("N"),
                provider = "StandIn",
                model,
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                choices = new[]
                {
                    new { index = 0, finish_reason = "stop", message = new { role = "assistant", content } },
                },
                usage = new
                {
                    prompt_tokens = promptTokens,
                    completion_tokens = completionTokens,
                    total_tokens = promptTokens + completionTokens,
                    completion_tokens_details = new { reasoning_tokens = reasoningTokens },
                },
            });
        });
    }

    /// <summary>A unit vector from the hashed, sign-split bag of stems of the text, so texts that
    /// share words are near and texts that don't are near orthogonal. An instruction prefix
    /// ("Instruct: ...\nQuery: ") is read as the instruction, not as content.</summary>
    public static float[] Embed(string text, int dimensions)
    {
        var query = text.IndexOf("\nQuery:", StringComparison.Ordinal);
        if (text.StartsWith("Instruct:", StringComparison.Ordinal) && query >= 0)
            text = text[(query + "\nQuery:".Length)..];
        var vector = new double[dimensions];
        var stems = Text.Stems(text);
        // A text without content words still gets a vector of its own.
        if (stems.Count == 0) stems = [text.Trim().ToLowerInvariant()];
        foreach (var group in stems.GroupBy(stem => stem))
        {
            var hash = Text.Hash(group.Key);
            vector[(int)(hash % (ulong)dimensions)] += ((hash >> 63) == 0 ? 1 : -1) * (1 + Math.Log(group.Count()));
        }
        var length = Math.Sqrt(vector.Sum(value => value * value));
        return [.. vector.Select(value => (float)(value / length))];
    }

    static object ModelEntry(string id, string modality, string output, string[] parameters) => new
    {
        id,
        canonical_slug = id,
        name = "Stand-in: " + id,
        created = 1735689600,
        description = "Loopback stand-in model computed from the request's words.",
        context_length = 32768,
        architecture = new { modality, input_modalities = new[] { "text" }, output_modalities = new[] { output }, tokenizer = "Other" },
        pricing = new { prompt = "0", completion = "0", request = "0", image = "0" },
        top_provider = new { context_length = 32768, max_completion_tokens = 8192, is_moderated = false },
        supported_parameters = parameters,
    };

    /// <summary>"vendor/model" and not a deliberately unknown id.</summary>
    static bool WellFormed(string id) =>
        id.Split('/') is [{ Length: > 0 }, { Length: > 0 }]
        && !id.Contains("unknown", StringComparison.OrdinalIgnoreCase) && !id.Contains("xxx", StringComparison.OrdinalIgnoreCase);

    static bool Supports(string id, JsonObject? responseFormat, JsonNode? reasoning)
    {
        // Ids the catalog doesn't list are served as standin/chat.
        var parameters = ChatModels.GetValueOrDefault(id, ChatModels[ChatModel]);
        return (responseFormat is null || parameters.Contains("structured_outputs") || responseFormat["type"]?.GetValue<string>() == "text")
            && (reasoning is null || parameters.Contains("reasoning"));
    }

    /// <summary>
    /// Any non-empty Bearer value is accepted here, whereas OpenRouter rejects keys it does not
    /// know.
    /// </summary>
    static IResult? Unauthorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var authorization
        && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && authorization.Length > "Bearer ".Length
            ? null
            : Error(401, "No auth credentials found");

    static async Task<JsonObject?> ReadBody(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static IResult Error(int status, string message) =>
        Results.Json(new { error = new { code = status, message } }, statusCode: status);
}

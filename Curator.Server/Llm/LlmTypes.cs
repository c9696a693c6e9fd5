/*
 * Records describe an LLM call: the task, model list, prompt and user going in, and the value,
 * answering model and token usage coming back; two exceptions signal an unset OpenRouter key and a
 * response error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Curator.Data;

namespace Curator.Server.Llm;

public record LlmUsage(int PromptTokens, int CompletionTokens, int ReasoningTokens = 0);

public record LlmResult<T>(T Value, string Model, LlmUsage Usage);

public record LlmRequest(string Task, IReadOnlyList<string> Models, Prompt Prompt, string User);

/// <summary>What a model can do, from OpenRouter's model listing.</summary>
public record OpenRouterModel(string Id, IReadOnlyList<string> SupportedParameters);

public class OpenRouterNotConfiguredException() : Exception("The OpenRouter API key is not set.");

public class LlmResponseException(string message, Exception inner = null) : Exception(message, inner);

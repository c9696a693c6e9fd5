namespace Curator.Server.Llm;

// The slice of OpenRouter Curator needs: embeddings, chat completions
// and the model catalog.
public interface IOpenRouterClient
{
    // False when there's no usable key.
    bool IsConfigured { get; }

    // One vector per input, in input order.
    Task<IReadOnlyList<float[]>> EmbedAsync(string model, IReadOnlyList<string> inputs, CancellationToken cancellationToken);

    // A chat/JSON completion.
    Task<LlmResult<T>> CompleteAsync<T>(LlmRequest request, CancellationToken cancellationToken);

    // The live model catalog.
    Task<IReadOnlyList<OpenRouterModel>> GetModelsAsync(CancellationToken cancellationToken);
	/// <summary>
	/// Only the model ids usable for embeddings, unlike the full catalog above.
	/// </summary>
	Task<IReadOnlyList<string>> GetEmbeddingModelsAsync(CancellationToken cancellationToken);
}

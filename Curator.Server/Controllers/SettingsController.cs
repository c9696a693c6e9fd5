/*
 * Serves the administrator-only settings API. GET projects every described setting to SettingDto.
 * PUT first checks any model choices against OpenRouter's lists, then stores the values under the
 * current user's subject and returns the refreshed list. DELETE resets one key. A model that is
 * unknown, or lacks structured outputs, aborts the request with a 400 HttpException. If OpenRouter
 * cannot be reached, the check is skipped with a warning and saving proceeds. SettingDto withholds
 * values of secret settings.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Curator.Server.Llm;
using Curator.Server.Settings;
using Curator.Server.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Curator.Server.Controllers;

[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/settings")]
public class SettingsController : ControllerBase
{
    private SettingsService _settings;
    private CurrentUser _currentUser;
    private IOpenRouterClient _openRouter;
    private ILogger<SettingsController> _logger;

    public SettingsController(SettingsService _settings, CurrentUser _currentUser,
        IOpenRouterClient _openRouter, ILogger<SettingsController> _logger)
    {
        this._settings = _settings;
        this._currentUser = _currentUser;
        this._openRouter = _openRouter;
        this._logger = _logger;
    }

    [HttpGet]
    public ActionResult<IEnumerable<SettingDto>> Get()
    {
        return Ok(_settings.Describe().Select(SettingDto.From));
    }

    [HttpPut]
    [ProducesResponseType<IEnumerable<SettingDto>>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IEnumerable<SettingDto>>> Put(
        [FromBody] Dictionary<string, JsonElement> values, CancellationToken cancellationToken)
    {
        // Validation runs before SetAsync, so a rejected model stops the whole write and none of
        // the submitted values are stored.
        await ValidateModelsAsync(values, cancellationToken);
        await _settings.SetAsync(values, _currentUser.Subject, cancellationToken);
        // Reusing Get makes the response reflect the stored state after the write, including any
        // new overrides.
        return Get();
    }

    private async Task ValidateModelsAsync(Dictionary<string, JsonElement> values, CancellationToken cancellationToken)
    {
        // The embedding check runs first, so its 400 is thrown before any chat model is examined.
        await ValidateEmbeddingModelAsync(values, cancellationToken);

        // Only keys beginning with "llm.model." whose value is a JSON array are checked, and
        // non-string items are dropped. For example, {"llm.model.summary": ["a/b", 3]} yields the
        // single pair (llm.model.summary, a/b), while a plain string under such a key is not
        // validated at all.
        var models = values.Where(pair => pair.Key.StartsWith("llm.model.", StringComparison.Ordinal) && pair.Value.ValueKind == JsonValueKind.Array)
            .SelectMany(pair => pair.Value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => (Key: pair.Key, Model: item.GetString()!))).ToList();
        // With nothing to check, OpenRouter is not called.
        if (models.Count == 0)
        {
            return;
        }

        // The model list is best-effort: if OpenRouter is unreachable the models still get saved, without these checks.
        IReadOnlyList<OpenRouterModel> available;
        try
        {
            available = await _openRouter.GetModelsAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The when filter lets exceptions raised after cancellation was requested propagate
            // instead of being logged and swallowed here.
            _logger.LogWarning(ex, "OpenRouter model list unavailable: LLM models saved without the structured_outputs check.");
            return;
        }

        // Case-insensitive lookup, so a submitted "Vendor/Model" matches a listed "vendor/model".
        var byId = available.ToDictionary(model => model.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, model) in models)
        {
            // The first failing model throws, leaving later pairs unchecked; the message names the
            // setting key it came from.
            if (!byId.TryGetValue(model, out var found))
            {
                throw new HttpException(StatusCodes.Status400BadRequest, key + ": '" + model + "' is not in OpenRouter's model list.");
            }

            if (!found.SupportedParameters.Contains("structured_outputs"))
            {
                throw new HttpException(StatusCodes.Status400BadRequest, key + ": '" + model + "' does not support structured outputs.");
            }
        }
    }

    private async Task ValidateEmbeddingModelAsync(Dictionary<string, JsonElement> values, CancellationToken cancellationToken)
    {
        // An absent embedding.model or a non-string value skips this check.
        if (!values.TryGetValue("embedding.model", out var value) || value.ValueKind != JsonValueKind.String)
        {
            return;
        }

        // Best-effort like the chat-model list.
        IReadOnlyList<string> available;
        try
        {
            available = await _openRouter.GetEmbeddingModelsAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "OpenRouter embedding model list unavailable: embedding model saved without the check.");
            return;
        }

        var model = value.GetString()!;
        // Compared case-insensitively, like the chat-model lookup.
        if (!available.Contains(model, StringComparer.OrdinalIgnoreCase))
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "embedding.model: '" + model + "' is not in OpenRouter's embedding model list.");
        }
    }

    [HttpDelete("{key}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Delete(string key, CancellationToken cancellationToken)
    {
        // The change is attributed to the current user's subject; on success the reply is 204 with
        // no body.
        await _settings.ResetAsync(key, _currentUser.Subject, cancellationToken);
        return NoContent();
    }
}

/// <summary>One setting as exposed to the Settings page: its value (or default) and metadata.</summary>
public class SettingDto
{
    public string Key { get; set; }
    public string Type { get; set; }
    public bool IsSecret { get; set; }
    public bool IsRequired { get; set; }

    /// <summary>DB override if present, otherwise the current configuration value (never secret).</summary>
    public JsonElement? Value { get; set; }

    /// <summary>The configuration value, if any (never secret).</summary>
    public JsonElement? DefaultValue { get; set; }

    /// <summary>Where <see cref="Value"/> comes from: "override" or "default".</summary>
    public string Source { get; set; }

    public bool IsSet { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UpdatedBy { get; set; }

    /// <summary>
    /// Secret settings get null for both Value and DefaultValue, so their contents never reach the
    /// client. Source is "override" only when IsOverridden is set.
    /// </summary>
    public static SettingDto From(SettingState state)
    {
        return new SettingDto
        {
            Key = state.Definition.Key,
            Type = state.Definition.Type.ToString(),
            IsSecret = state.Definition.IsSecret,
            IsRequired = state.Definition.IsRequired,
            Value = state.Definition.IsSecret ? null : ToJson(state.Value, state.Definition),
            DefaultValue = state.Definition.IsSecret ? null : ToJson(state.DefaultValue, state.Definition),
            Source = state.IsOverridden ? "override" : "default",
            IsSet = state.IsSet,
            UpdatedAt = state.UpdatedAt,
            UpdatedBy = state.UpdatedBy,
        };
    }

    private static JsonElement? ToJson(object? value, SettingDefinition definition)
    {
        // Serializing with the definition's declared CLR type, not the runtime type, keeps the
        // JSON shape tied to the setting's type; a null value stays null.
        return value == null ? null : JsonSerializer.SerializeToElement(value, definition.ClrType);
    }
}

/*
 * Administrator-only endpoints that list, create and revoke API keys stored through the EF Core
 * context. Create trims and validates the name, then generates a secret for the requested scope.
 * It stores only the secret's hash and a display prefix, and returns the plain secret once inside
 * CreatedApiKeyDto. Every later read goes through ApiKeyDto, which has no secret field. Revoke
 * stamps RevokedAt instead of deleting the row, so the list still shows revoked keys.
 */
using Curator.Data;
using Curator.Domain.Sources;
using Curator.Server.Sources;
using Curator.Server.Users;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

/// <summary>API/MCP keys: issuing and revoking, for administrators only.</summary>
[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/api-keys")]
public class ApiKeysController(CuratorDbContext _db, CurrentUser _currentUser, ILogger<ApiKeysController> _logger)
    : ControllerBase {
    [HttpGet]
    public async Task<ActionResult<IEnumerable<ApiKeyDto>>> Get(CancellationToken cancellationToken) {
        // Newest keys come first, and revoked keys are included with their RevokedAt set.
        var keys = await _db.ApiKeys.OrderByDescending(apiKey => apiKey.CreatedAt).ToListAsync(cancellationToken);
        return new ActionResult<IEnumerable<ApiKeyDto>>(keys.Select(ApiKeyDto.From).ToList());
    }

    [HttpPost]
    [ProducesResponseType<CreatedApiKeyDto>(200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<CreatedApiKeyDto>> Create(
        [FromBody] CreateApiKeyRequest request,
        CancellationToken cancellationToken
    ) {
        // The null-conditional chain covers a missing body or name. The name is trimmed before the
        // length check, so "  ab  " counts as 2 characters and a whitespace-only name is rejected
        // as empty.
        var name = request?.Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > ApiKey.NameMaxLength) {
            throw new HttpException(400, $"The name must be 1-{ApiKey.NameMaxLength} characters.");
        }
        // If the scope is omitted, the enum's default value is used.
        var scope = request.Scope.GetValueOrDefault();
        var secret = ApiKeySecrets.Generate(scope);
        // Only the hash and the display prefix of the secret are persisted, so the plain secret
        // cannot be read back from the database later.
        var key = new ApiKey {
            Name = name,
            KeyHash = ApiKeySecrets.Hash(secret),
            Prefix = ApiKeySecrets.DisplayPrefix(secret),
            Scope = scope,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = _currentUser.Subject
        };
        _db.ApiKeys.Add(key);
        await _db.SaveChangesAsync(cancellationToken);
        // The log records the key's public id, name and scope, but not the secret.
        _logger.LogInformation("API key {ApiKeyId} ({Name}, scope {Scope}) created by {Subject}.", key.PublicId, key.Name, key.Scope, _currentUser.Subject);
        return new CreatedApiKeyDto { Key = ApiKeyDto.From(key), Secret = secret };
    }

    [HttpDelete("{id:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Revoke(Guid id, CancellationToken cancellationToken) {
        // The lookup uses PublicId, the Guid that ApiKeyDto exposes as Id.
        var key = await _db.ApiKeys.SingleOrDefaultAsync(apiKey => apiKey.PublicId == id, cancellationToken)
            ?? throw new HttpException(404, "API key not found.");
        // Revoking a key that is already revoked does nothing and still returns 204, and the first
        // revocation time is kept.
        if (key.RevokedAt is null) {
            key.RevokedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("API key {ApiKeyId} revoked by {Subject}.", key.PublicId, _currentUser.Subject);
        }
        return NoContent();
    }
}

public class CreateApiKeyRequest {
    public string Name { get; set; }
    /// <summary>
    /// The scope is nullable so that a request can leave it out, and Create then falls back to the
    /// default.
    /// </summary>
    public ApiKeyScope? Scope { get; set; }
}

public class ApiKeyDto {
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Prefix { get; set; }
    public ApiKeyScope Scope { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? RevokedAt { get; set; }

    public static ApiKeyDto From(ApiKey key) => new() {
        Id = key.PublicId,
        Name = key.Name,
        Prefix = key.Prefix,
        Scope = key.Scope,
        CreatedAt = key.CreatedAt,
        CreatedBy = key.CreatedBy,
        RevokedAt = key.RevokedAt
    };
}

public class CreatedApiKeyDto {
    public ApiKeyDto Key { get; set; }
    /// <summary>The plain secret: returned once only, in this response.</summary>
    public string Secret { get; set; }
}

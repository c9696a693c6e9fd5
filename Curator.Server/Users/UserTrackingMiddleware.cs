using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Cloud.Dralenex.Shared.Web.Services;
using Curator.Data;
using Curator.Domain.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Curator.Server.Users;

/// <summary>
/// Registers an authenticated subject (user/administrator role) as a tracked 'User' on first sight and
/// refreshes LastSeenAt/DisplayName on activity. The User is the identity row (the DB's IDENTITY is the
/// join key); the subject is its unique lookup key, and PublicId is the external UUID.
/// </summary>
public class UserTrackingMiddleware(
	RequestDelegate _next,
	IMemoryCache _cache,
	ILogger<UserTrackingMiddleware> _logger)
{
	/// <summary>How old LastSeenAt may be before a request touches the user again.</summary>
	public static readonly TimeSpan TouchInterval = TimeSpan.FromHours(1);

	/// <summary>Cached per-subject lookup: the User's id and when it was last touched.</summary>
	private sealed record TrackedUser(long Id, DateTime TouchedAt);

	/// <summary>Watch the request</summary>
	/// <param name="context">The current context</param>
	/// <param name="db">A database context to use</param>
	/// <param name="identity">A user identity provider</param>
	/// <returns>A task for the request</returns>
	public async Task InvokeAsync(HttpContext context, CuratorDbContext db, ProviderIdentityService identity)
	{
		var principal = context.User;
		var subject = identity.CurrentIdentifier;
		if (principal.Identity?.IsAuthenticated == true && !string.IsNullOrEmpty(subject))
		{
			// The role claims are in place before this runs, so the check is request-local; a request
			// without those roles is never looked up.
			if (principal.IsInRole("user") || principal.IsInRole("administrator"))
				context.Items[CurrentUser.UserIdItemKey] = await TrackAsync(db, identity, subject, context.RequestAborted);
		}

		// Carry on even when the subject is not a tracked user.
		await _next(context);
	}

	/// <summary>Find or create the user for the subject and return their id.</summary>
	/// <param name="db">A database context to use</param>
	/// <param name="identity">A user identity provider</param>
	/// <param name="subject">The authenticated provider subject</param>
	/// <param name="cancellationToken">Token to watch</param>
	/// <returns>A task to await</returns>
	private async Task<long> TrackAsync(
		CuratorDbContext db,
		ProviderIdentityService identity,
		string subject,
		CancellationToken cancellationToken)
	{
		var cacheKey = "Curator:TrackedUser:" + subject;
		var now = DateTime.UtcNow;

		if (_cache.TryGetValue(cacheKey, out TrackedUser? existingTrackedUser)
			&& now - existingTrackedUser!.TouchedAt < TouchInterval)
			// A recently-seen tracked subject; nothing to write.
			return existingTrackedUser.Id;

		var displayName = await ResolveDisplayNameAsync(identity, cancellationToken);
		var user = await db.Users.SingleOrDefaultAsync(u => u.Subject == subject, cancellationToken);
		if (user is null)
		{
			user = new User
			{
				Subject = subject,
				DisplayName = displayName,
				FirstSeenAt = now,
				LastSeenAt = now
			};

			db.Users.Add(user);
			try
			{
				await db.SaveChangesAsync(cancellationToken);
				_logger.LogInformation("Created user {UserId} for a new subject.", user.PublicId);
			}
			catch (DbUpdateException)
			{
				// A concurrent request created the row first; discard this subject's phantom User
				// before reading the existing one.
				db.ChangeTracker.Clear();
				user = await db.Users.SingleAsync(u => u.Subject == subject, cancellationToken);
			}
		}
		else
		{
			user.LastSeenAt = now;
			user.DisplayName = displayName ?? user.DisplayName;
			await db.SaveChangesAsync(cancellationToken);
		}

		_cache.Set(cacheKey, new TrackedUser(user.Id, now), TouchInterval);
		return user.Id;
	}

	/// <summary>Find a nickname or name claim for the display name.</summary>
	/// <param name="identity">A user identity provider</param>
	/// <param name="cancellationToken">Cancellation token</param>
	/// <returns>A task to await</returns>
	private async Task<string?> ResolveDisplayNameAsync(
		ProviderIdentityService identity,
		CancellationToken cancellationToken)
	{
		// The base token's claims first - if the provider has set a name, nickname or email claim
		// we're done without touching the network. Fallback to the user information endpoint.
		var claims = identity.GetBaseInfo();
		var displayName = FindDisplayName(claims);
		if (displayName is not null)
			return Truncate(displayName);

		try
		{
			claims = await identity.GetUserInfo(cancellationToken);
			return Truncate(FindDisplayName(claims));
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not read the user's display name from UserInfo.");
			return null;
		}
	}

	/// <summary>Find a display-name claim in the ones provided.</summary>
	/// <param name="claims">The claims to search through</param>
	/// <returns>The display name if found; null if not</returns>
	private static string? FindDisplayName(ClaimsIdentity? claims)
	{
		string? displayName;
		displayName = claims?.FindFirst("name")?.Value;
		if (displayName is null)
		{
			displayName = claims?.FindFirst("nickname")?.Value;
			if (displayName is null)
				displayName = claims?.FindFirst("email")?.Value;
		}

		return displayName;
	}

	/// <summary>Display names are capped at the column limit.</summary>
	/// <param name="value">The value to work with</param>
	/// <returns>The value, truncated if needs be</returns>
	private static string? Truncate(string? value) =>
		value?.Length > User.DisplayNameMaxLength ? value[..User.DisplayNameMaxLength] : value;
}

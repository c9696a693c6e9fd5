using System;
using Cloud.Dralenex.Shared.Web.Services;
using Microsoft.AspNetCore.Http;

namespace Curator.Server.Users;

/// <summary>Scoped access to the current request's user identity. Injectable into jobs.</summary>
public class CurrentUser(IHttpContextAccessor _httpContextAccessor, ProviderIdentityService _identity)
{
	/// <summary>Item-bag key the tracking middleware stores the tracked user's id under.</summary>
	internal const string UserIdItemKey = "Curator:UserId";

	/// <summary>The authenticated provider subject.</summary>
	public string Subject => _identity.CurrentIdentifier;

	/// <summary>The tracked user's id. Throws when called outside a tracked request (e.g. a job).</summary>
	public long Id =>
		_httpContextAccessor.HttpContext?.Items[UserIdItemKey] as long?
		?? throw new InvalidOperationException("No tracked user for this request.");

	/// <summary>Whether the current user holds the administrator role.</summary>
	public bool IsAdministrator => _httpContextAccessor.HttpContext?.User.IsInRole("administrator") == true;
}

namespace Curator.Server.Services;

/// <summary>
/// Sends requests for a host named in the configuration section "Hosts" to the address configured
/// for it (e.g. "api.coingecko.com": "http://127.0.0.1:5099/coingecko"), keeping the path and
/// query. Hosts that are not listed are called as written.
/// </summary>
public class HostRedirectHandler(IConfiguration configuration) : DelegatingHandler
{
	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		if (request.RequestUri is { IsAbsoluteUri: true } uri && configuration.GetSection("Hosts")[uri.Host] is { Length: > 0 } target)
		{
			request.RequestUri = new Uri(target.TrimEnd('/') + uri.PathAndQuery);
		}
		return base.SendAsync(request, cancellationToken);
	}
}

/*
 * Reads configuration at request time on each call and keeps no state, taking the version from the
 * top-level Version key and the client settings from the Authentication:Oidc section.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Curator.Server.Controllers;

/// <summary>Anonymous system endpoints: version, heartbeat and the OIDC client settings.</summary>
[ApiController]
[AllowAnonymous]
[Route("api/system")]
public class SystemController(IConfiguration _configuration) : ControllerBase
{
    [HttpGet("version")]
    public IActionResult Version() => Content(_configuration["Version"], "text/plain");

    /// <summary>
    /// Answers 204 with no body, which is enough for a reachability check.
    /// </summary>
    [HttpGet("heartbeat")]
    public IActionResult Heartbeat() => NoContent();

    [HttpGet("client-config")]
    public ActionResult<ClientConfig> GetClientConfig()
    {
        // A missing key leaves the matching property null rather than failing the request.
        var section = _configuration.GetSection("Authentication:Oidc");
        return new ClientConfig
        {
            Authority = section["Authority"],
            Audience = section["Audience"],
            ClientId = section["ClientId"],
        };
    }
}

/// <summary>OIDC settings for the client.</summary>
public class ClientConfig
{
    public string? Authority { get; set; }
    public string? Audience { get; set; }
    public string? ClientId { get; set; }
}

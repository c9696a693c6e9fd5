/*
 * Accepts a POST of items, passes the whole request to the ingestion service and answers 202
 * Accepted with the service's result. The ElApiKey policy must pass before the action runs.
 */
using Curator.Server.Ingestion;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Curator.Server.Controllers;

// Els push items into the curator, authenticated by API key.
[ApiController]
[Authorize(Policy = "ElApiKey")]
public class ElController : ControllerBase
{
    private readonly IngestionService _ingestion;

    public ElController(IngestionService _ingestion)
    {
        this._ingestion = _ingestion;
    }

    [HttpPost("api/items")]
    [ProducesResponseType<IngestResponse>(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IngestResponse>> PostItems([FromBody] IngestRequest request,
        CancellationToken cancellationToken)
    {
        var result = await _ingestion.IngestAsync(request, cancellationToken);
        // The body is whatever IngestAsync returned, sent back unchanged with status 202.
        return Accepted(result);
    }
}

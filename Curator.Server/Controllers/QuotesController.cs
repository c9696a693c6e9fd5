/*
 * Serves quote bars for one instrument and lets administrators search an external pair catalogue.
 * The quotes endpoint turns the public id into an internal id and hides disabled instruments from
 * non-administrators. It then resolves and checks the date window, fetches bars from the quote
 * store and copies them into response objects. The pairs endpoint passes its query text and limit
 * straight to the catalogue search.
 */
using Curator.Data;
using Curator.Server.Market;
using Curator.Server.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Cloud.Dralenex.Shared.Web.Exceptions;

namespace Curator.Server.Controllers;

/// <summary>
/// Quote bar series for an instrument. Disabled instruments are only visible to administrators.
/// </summary>
[ApiController]
[Route("api/quotes")]
public class QuotesController(CuratorDbContext _db, QuoteStore _quotes, CurrentUser _currentUser) : ControllerBase
{
    private readonly CuratorDbContext db = _db;
    private readonly QuoteStore quotes = _quotes;
    private readonly CurrentUser currentUser = _currentUser;

    /// <summary>Returns the bars between <paramref name="from"/> and <paramref name="to"/>.</summary>
    [HttpGet]
    [ProducesResponseType<IEnumerable<QuoteBarDto>>(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<IEnumerable<QuoteBarDto>>> Get(
        [FromQuery] Guid instrument,
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] QuoteInterval interval = QuoteInterval.Day,
        CancellationToken cancellationToken = default)
    {
        // Whether the instrument is missing, or disabled and the caller is not an administrator,
        // the caller gets the same 404. Casting to long? makes "no row" come back as null rather
        // than 0.
        long? instrumentId = await db.Instruments
            .Where(i => i.PublicId == instrument && (i.Enabled || currentUser.IsAdministrator))
            .Select(i => (long?)i.Id)
            .SingleOrDefaultAsync(cancellationToken);
        if (instrumentId is null) throw new HttpException(404, "Instrument not found.");

        // The default "from" is one year before the resolved "to", so a request that gives only
        // "to" gets the year ending on that day.
        DateOnly toDate = ParseDate(to) ?? DateOnly.FromDateTime(DateTime.UtcNow);
        DateOnly fromDate = ParseDate(from) ?? toDate.AddYears(-1);
        // The limit is 50 × 366 = 18,300 days. Equal dates pass, giving a single-day window.
        if (fromDate > toDate || toDate.DayNumber - fromDate.DayNumber > 50 * 366) // 50 years
            throw new HttpException(400, "Invalid date range.");

        List<QuoteBar> series = await quotes.SeriesAsync(instrumentId.Value, fromDate, toDate, interval, cancellationToken);
        // Each bar is copied field by field, and the list is built before it is returned.
        return series.Select(bar => new QuoteBarDto
        {
            Date = bar.Date,
            Open = bar.Open,
            High = bar.High,
            Low = bar.Low,
            Close = bar.Close,
            Volume = bar.Volume,
            Days = bar.Days
        }).ToList();
    }

    private static DateOnly? ParseDate(string? value)
    {
        // Null, empty or whitespace input returns null, which tells the caller to use its default.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only the first ten characters are parsed, so "2020-01-01T12:00Z" is accepted and its
        // time ignored. Shorter or malformed input fails with a 400 that echoes the raw value.
        if (value.Length < 10 || !DateOnly.TryParseExact(value[..10], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly date))
            throw new HttpException(400, $"Invalid date '{value}' (expected yyyy-MM-dd).");
        return date;
    }
}

/// <summary>Search the CoinGecko catalogue for a market pair, to complete the CoinGecko connection on an instrument.</summary>
[ApiController]
[Authorize(Policy = "Administrator")]
[Route("api/market/coingecko/pairs")]
public class CoinGeckoPairsController(CoinGeckoCatalog _catalog) : ControllerBase
{
    private readonly CoinGeckoCatalog catalog = _catalog;

    /// <summary>Matching pairs.</summary>
    [HttpGet]
    [ProducesResponseType<List<CoinGeckoPairDto>>(200)]
    [ProducesResponseType(502)]
    [ProducesResponseType(503)]
    public async Task<ActionResult<List<CoinGeckoPairDto>>> Get(
        [FromQuery] string? q,
        [FromQuery] int limit = 20,
        CancellationToken cancellationToken = default) => await catalog.SearchAsync(q, limit, cancellationToken);
}

/*
 * Serves the instrument catalog over HTTP. Any caller can list and fetch instruments; callers
 * passing the Administrator policy can create and edit them and map them to market sources. Reads
 * project Instrument rows into DTOs, adding whether the current user follows each one and the date
 * of its latest stored quote. Writes load a tracked entity through FindAsync, validate the input,
 * change it and save; failures surface as an HttpException with a 400 or 404 status. Create and
 * Update share Apply and publish on LiveTopics.Instruments after saving, while InstrumentDto.Fill
 * copies instrument fields for both the list and detail DTOs.
 */
using System.Text.RegularExpressions;
using Curator.Data;
using Curator.Domain.Market;
using Curator.Domain.Sources;
using Curator.Server.Live;
using Curator.Server.Users;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers;

// The curated instrument catalog and each instrument's ordered source mapping. The catalog is
// shared, so reads are open to any user while creating an instrument and changing its mapping
// is an administrator decision. Resolution order is the Priority carried by each mapping.
[ApiController]
[Route("api/instruments")]
public class InstrumentsController : ControllerBase
{
    private readonly CuratorDbContext db;
    /// <summary>
    /// Supplies the caller's Id and IsAdministrator, which decide the follow flag and whether
    /// disabled instruments and source mappings are visible.
    /// </summary>
    private readonly CurrentUser currentUser;
    /// <summary>
    /// Receives a publish on the instruments topic after each saved create or update.
    /// </summary>
    private readonly ILiveNotifier live;

    public InstrumentsController(CuratorDbContext _db, CurrentUser _currentUser, ILiveNotifier _live)
    {
        db = _db;
        currentUser = _currentUser;
        live = _live;
    }

    // The shared catalog. Administrators can also ask for the disabled entries; everyone else
    // only sees what is enabled.
    [HttpGet]
    public async Task<ActionResult<IEnumerable<InstrumentDto>>> Get(
        [FromQuery] bool all = false,
        CancellationToken cancellationToken = default)
    {
        // A non-administrator who passes all=true still gets only enabled instruments; the flag is
        // ignored rather than refused.
        bool includeDisabled = all && currentUser.IsAdministrator;
        long userId = currentUser.Id;

        // Last bar per instrument in the same query, since the list view shows it.
        var rows = await db.Instruments.AsNoTracking()
            .Where(instrument => includeDisabled || instrument.Enabled)
            .OrderBy(instrument => instrument.Symbol)
            .Select(instrument => new
            {
                Instrument = instrument,
                Followed = db.UserInstruments.Any(follow =>
                    follow.InstrumentId == instrument.Id && follow.UserId == userId),
                LastBar = db.Quotes.Where(quote => quote.InstrumentId == instrument.Id)
                    .Max(quote => (DateOnly?)quote.Date),
            })
            .ToListAsync(cancellationToken);

        // The query returns only the entity, the follow flag and the nullable max date, and the
        // mapping to DTOs happens in memory after ToListAsync. The cast to DateOnly? inside Max
        // lets an instrument with no quotes yield null instead of failing.
        return rows.Select(row => InstrumentDto.From(row.Instrument, row.Followed, row.LastBar)).ToList();
    }

    // The instrument with its source mapping; the mapping is only shown to administrators.
    [HttpGet("{id:guid}")]
    [ProducesResponseType<InstrumentDetailDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<InstrumentDetailDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        // For non-administrators, a disabled instrument gives the same 404 as a missing id.
        // Include loads each mapping's Source, which InstrumentSourceDto.From reads.
        Instrument? instrument = await db.Instruments.AsNoTracking()
            .Include(i => i.Sources).ThenInclude(mapping => mapping.Source)
            .SingleOrDefaultAsync(i => i.PublicId == id && (i.Enabled || currentUser.IsAdministrator), cancellationToken)
            ?? throw new HttpException(StatusCodes.Status404NotFound, "Instrument not found.");

        // Unlike Get's single query, follow state and the last bar are separate round trips here;
        // with the same DateOnly? cast, an instrument with no quotes gives null.
        bool followed = await db.UserInstruments
            .AnyAsync(f => f.InstrumentId == instrument.Id && f.UserId == currentUser.Id, cancellationToken);
        DateOnly? lastBar = await db.Quotes
            .Where(quote => quote.InstrumentId == instrument.Id)
            .MaxAsync(quote => (DateOnly?)quote.Date, cancellationToken);

        InstrumentDetailDto dto = InstrumentDetailDto.From(instrument, followed, lastBar);
        // Mappings are listed highest Priority first. Non-administrators get an empty list rather
        // than null.
        dto.Sources = currentUser.IsAdministrator
            ? instrument.Sources.OrderByDescending(mapping => mapping.Priority)
                .Select(InstrumentSourceDto.From)
                .ToList()
            : [];

        return dto;
    }

    // New instruments are created directly. The symbol must be unique and the catalog
    // fields required.
    [HttpPost]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType<InstrumentDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<InstrumentDto>> Create(
        [FromBody] InstrumentRequest request,
        CancellationToken cancellationToken)
    {
        // Normalising before the pattern check means lowercase input is accepted: " btc-usd "
        // becomes "BTC-USD" and matches. A null request leaves symbol null and is rejected here,
        // which is why request! below cannot be null.
        string? symbol = request?.Symbol?.Trim().ToUpperInvariant();
        if (symbol == null || !SymbolPattern().IsMatch(symbol))
        {
            throw new HttpException(
                StatusCodes.Status400BadRequest,
                "The symbol must be 1-50 characters: letters, digits, '.', '-', '_', '^', '/'.");
        }

        // Uniqueness is checked against the normalised symbol, so "eth" and "ETH" are both checked
        // as "ETH".
        if (await db.Instruments.AnyAsync(instrument => instrument.Symbol == symbol, cancellationToken))
        {
            throw new HttpException(StatusCodes.Status400BadRequest, $"An instrument with symbol '{symbol}' already exists.");
        }

        Instrument instrument = new Instrument { Symbol = symbol, CreatedAt = DateTime.UtcNow };
        // Apply can throw before the entity is added, so an invalid name or currency leaves
        // nothing pending in the context.
        Apply(instrument, request!);

        db.Instruments.Add(instrument);
        await db.SaveChangesAsync(cancellationToken);
        live.Publish(LiveTopics.Instruments);

        // A fresh instrument has no follow and no quotes, hence false and null.
        return InstrumentDto.From(instrument, false, null);
    }

    // Updates the catalog fields; the symbol of an existing instrument stays.
    [HttpPut("{id:guid}")]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType<InstrumentDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<InstrumentDto>> Update(
        Guid id,
        [FromBody] InstrumentRequest request,
        CancellationToken cancellationToken)
    {
        // FindAsync returns a tracked entity and ignores Enabled, so disabled instruments can be
        // edited and the changes are picked up by SaveChangesAsync.
        Instrument instrument = await FindAsync(id, cancellationToken);

        // Omitting the symbol is allowed. When given, it only has to equal the stored one ignoring
        // case and surrounding spaces, so " btc-usd " passes for BTC-USD.
        if (request?.Symbol != null && !string.Equals(request.Symbol.Trim(), instrument.Symbol, StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The symbol of an existing instrument cannot change.");
        }

        // If request is null, Apply's null-conditional read of Name rejects it with a 400 before
        // anything is assigned.
        Apply(instrument, request!);
        await db.SaveChangesAsync(cancellationToken);
        live.Publish(LiveTopics.Instruments);

        // The response does not look up follow state or quotes; it reports false and null.
        return InstrumentDto.From(instrument, false, null);
    }

    // Adds or updates the mapping for one source — one call covers enable/disable, reordering and
    // clearing a flag, since they are all just a changed priority or a false flag.
    [HttpPut("{id:guid}/sources/{sourceId:guid}")]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType<InstrumentSourceDto>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<InstrumentSourceDto>> PutSource(
        Guid id,
        Guid sourceId,
        [FromBody] InstrumentSourceRequest request,
        CancellationToken cancellationToken)
    {
        Instrument instrument = await FindAsync(id, cancellationToken);
        // Sources are matched by their public id, while the mapping stores the internal Id.
        Source source = await db.Sources.SingleOrDefaultAsync(s => s.PublicId == sourceId, cancellationToken)
            ?? throw new HttpException(StatusCodes.Status404NotFound, "Source not found.");

        if (source.Kind != SourceKind.Market)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "Only market sources can be mapped to instruments.");
        }

        // The provider symbol is trimmed but keeps its case, unlike the catalog symbol. A
        // non-empty symbol here also proves request is non-null for the request! reads below.
        string? symbol = request?.ProviderSymbol?.Trim();
        if (string.IsNullOrEmpty(symbol) || symbol.Length > InstrumentSource.ProviderSymbolMaxLength)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The provider symbol must be 1-100 characters.");
        }

        // The lookup expects at most one mapping per instrument and source pair;
        // SingleOrDefaultAsync throws if it finds more.
        InstrumentSource? mapping = await db.InstrumentSources
            .SingleOrDefaultAsync(m => m.InstrumentId == instrument.Id && m.SourceId == source.Id, cancellationToken);
        // With no mapping yet, a new one is added and filled in by the assignments below, which
        // turns the call into an insert.
        if (mapping == null)
        {
            mapping = new InstrumentSource { InstrumentId = instrument.Id, SourceId = source.Id };
            db.InstrumentSources.Add(mapping);
        }

        // Changing the symbol means something new is being asked of the source, so an old flag
        // about the previous one no longer applies.
        if (mapping.ProviderSymbol != symbol || request!.ClearFlag)
        {
            // Resubmitting the same symbol with ClearFlag false keeps an existing flag; ClearFlag
            // true clears it regardless.
            mapping.FlaggedAt = null;
            mapping.FlagReason = null;
        }

        mapping.ProviderSymbol = symbol;
        // Priority and Enabled are replaced outright. Other mappings of the instrument keep their
        // priorities, so reordering takes one call per affected source.
        mapping.Priority = request!.Priority;
        mapping.Enabled = request.Enabled;

        await db.SaveChangesAsync(cancellationToken);
        // Attached after saving so InstrumentSourceDto.From can read the source's key and fetcher
        // without another query.
        mapping.Source = source;
        return InstrumentSourceDto.From(mapping);
    }

    [HttpDelete("{id:guid}/sources/{sourceId:guid}")]
    [Authorize(Policy = "Administrator")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> DeleteSource(Guid id, Guid sourceId, CancellationToken cancellationToken)
    {
        // Only the instrument is checked. An unknown source id or an absent mapping deletes
        // nothing and still returns 204.
        Instrument instrument = await FindAsync(id, cancellationToken);

        // ExecuteDeleteAsync runs a set-based delete directly in the database, so no
        // SaveChangesAsync is needed and tracked entities are not updated.
        await db.InstrumentSources
            .Where(mapping => mapping.InstrumentId == instrument.Id && mapping.Source.PublicId == sourceId)
            .ExecuteDeleteAsync(cancellationToken);

        return NoContent();
    }

    // Shared by create and edit so the two cannot drift apart.
    private static void Apply(Instrument instrument, InstrumentRequest request)
    {
        // Every check runs before any field is assigned, so a rejected request leaves the tracked
        // instrument unchanged.
        string? name = request?.Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > Instrument.NameMaxLength)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The name must be 1-200 characters.");
        }

        // Currency is uppercased, so " usd " is stored as "USD"; its upper bound comes from
        // Instrument.CurrencyMaxLength.
        string? currency = request!.Currency?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(currency) || currency.Length > Instrument.CurrencyMaxLength)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The currency is required (e.g. EUR, USD, USDT).");
        }

        instrument.Name = name;
        instrument.Kind = request.Kind;
        instrument.Currency = currency;
        instrument.Enabled = request.Enabled;
    }

    private async Task<Instrument> FindAsync(Guid id, CancellationToken cancellationToken)
    {
        return await db.Instruments.SingleOrDefaultAsync(instrument => instrument.PublicId == id, cancellationToken)
            ?? throw new HttpException(StatusCodes.Status404NotFound, "Instrument not found.");
    }

    /// <summary>
    /// Only uppercase letters are listed, so callers uppercase first. "^GSPC" and "EUR/USD" match,
    /// while a space or a 51st character fails. A new Regex is built on every call.
    /// </summary>
    private static Regex SymbolPattern() => new(@"^[A-Z0-9._\-\^/]{1,50}$");
}

/// <summary>The body that creates or updates an instrument.</summary>
public class InstrumentRequest
{
    /// <summary>
    /// Only Create requires Symbol; Update accepts it just to confirm it is unchanged.
    /// </summary>
    public string? Symbol { get; set; }
    public required string Name { get; set; }
    public InstrumentKind Kind { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// Defaults to true, so a body that omits Enabled makes the instrument enabled on both create
    /// and update.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>A source's provider symbol + priority for an instrument.</summary>
public class InstrumentSourceRequest
{
    public required string ProviderSymbol { get; set; }
    /// <summary>
    /// Higher values come first in the detail view's ordering; if omitted, the value is 0.
    /// </summary>
    public int Priority { get; set; }
    /// <summary>Clear the mapping's flag.</summary>
    public bool ClearFlag { get; set; }
    /// <summary>
    /// Defaults to true, so omitting it enables the mapping, including one that was disabled
    /// before.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public class InstrumentDto
{
    public Guid Id { get; set; }
    public string Symbol { get; set; } = null!;
    public string Name { get; set; } = null!;
    public InstrumentKind Kind { get; set; }
    public string? Currency { get; set; }
    public bool Enabled { get; set; }
    public bool Followed { get; set; }
    public DateOnly? LastBar { get; set; }

    public static InstrumentDto From(Instrument instrument, bool followed, DateOnly? lastBar) =>
        Fill(new InstrumentDto(), instrument, followed, lastBar);

    /// <summary>
    /// Generic so InstrumentDetailDto.From can reuse the same copying and get its own type back. Id
    /// is taken from PublicId, the value the routes accept.
    /// </summary>
    protected static T Fill<T>(T dto, Instrument instrument, bool followed, DateOnly? lastBar) where T : InstrumentDto
    {
        dto.Id = instrument.PublicId;
        dto.Symbol = instrument.Symbol;
        dto.Name = instrument.Name;
        dto.Kind = instrument.Kind;
        dto.Currency = instrument.Currency;
        dto.Enabled = instrument.Enabled;
        dto.Followed = followed;
        dto.LastBar = lastBar;
        return dto;
    }
}

/// <summary>An instrument with its source mappings (the detail view).</summary>
public class InstrumentDetailDto : InstrumentDto
{
    /// <summary>
    /// Starts empty; GetById replaces it with the ordered mappings for administrators.
    /// </summary>
    public List<InstrumentSourceDto> Sources { get; set; } = new();

    /// <summary>
    /// The new modifier hides the base From so the detail view gets an InstrumentDetailDto.
    /// </summary>
    public static new InstrumentDetailDto From(Instrument instrument, bool followed, DateOnly? lastBar) =>
        Fill(new InstrumentDetailDto(), instrument, followed, lastBar);
}

public class InstrumentSourceDto
{
    public Guid SourceId { get; set; }
    public string SourceKey { get; set; } = null!;
    public string Fetcher { get; set; } = null!;
    public string ProviderSymbol { get; set; } = null!;
    public int Priority { get; set; }
    public bool Enabled { get; set; }
    public DateTime? FlaggedAt { get; set; }
    public string? FlagReason { get; set; }

    /// <summary>
    /// Reads mapping.Source, so the source must be loaded or attached first, as GetById's Include
    /// and PutSource's assignment do. SourceId is the source's public id.
    /// </summary>
    public static InstrumentSourceDto From(InstrumentSource mapping) =>
        new()
        {
            SourceId = mapping.Source.PublicId,
            SourceKey = mapping.Source.Key,
            Fetcher = mapping.Source.Fetcher,
            ProviderSymbol = mapping.ProviderSymbol,
            Priority = mapping.Priority,
            Enabled = mapping.Enabled,
            FlaggedAt = mapping.FlaggedAt,
            FlagReason = mapping.FlagReason,
        };
}

public class QuoteBarDto
{
    public DateOnly Date { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    /// <summary>
    /// Volume is nullable while the prices are not, so a bar may carry no volume.
    /// </summary>
    public decimal? Volume { get; set; }
    public int Days { get; set; }
}

public class MarketRoutingDto
{
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<SourceRoutingDto> Sources { get; set; } = new();
    public List<BehindDto> Behind { get; set; } = new();
}

public class SourceRoutingDto
{
    public Guid Id { get; set; }
    public string Key { get; set; } = null!;
    public string Fetcher { get; set; } = null!;
    public bool Enabled { get; set; }
    public bool Free { get; set; }
    public DateTime? CooldownUntil { get; set; }
    public int ConsecutiveErrors { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Starts empty; each entry pairs a Limit with a Used count under a named Window.
    /// </summary>
    public List<QuotaWindowDto> Windows { get; set; } = new();
    public int TasksLastDay { get; set; }
    public int FailedLastDay { get; set; }
}

public class QuotaWindowDto
{
    public string Window { get; set; } = null!;
    public int Limit { get; set; }
    public int Used { get; set; }
}

/// <summary>
/// An instrument listed in MarketRoutingDto.Behind; both dates may be null when no bar or coverage
/// exists.
/// </summary>
public class BehindDto
{
    public Guid Id { get; set; }
    public string Symbol { get; set; } = null!;
    public DateOnly? LastBar { get; set; }
    public DateOnly? CoveredThrough { get; set; }
    public int FlaggedMappings { get; set; }
}

using System;
using System.Collections.Generic;
using Curator.Domain.Market;

namespace Curator.Server.Controllers;

/// <summary>A reporting instrument (symbol + display name).</summary>
public class InstrumentRequest
{
    public required string Symbol { get; set; }
    public required string Name { get; set; }
    public InstrumentKind Kind { get; set; }
    public string? Currency { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>A source's provider symbol + priority for an instrument.</summary>
public class InstrumentSourceRequest
{
    public required string ProviderSymbol { get; set; }
    public int Priority { get; set; }
    /// <summary>Clear the mapping's flag.</summary>
    public bool ClearFlag { get; set; }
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

    /// <summary>
    /// Base and detail DTOs share Fill so both map the same instrument fields; a field added in one
    /// place only would leave the two views out of step.
    /// </summary>
    public static InstrumentDto From(Instrument instrument, bool followed, DateOnly? lastBar) =>
        Fill(new InstrumentDto(), instrument, followed, lastBar);

    /// <summary>
    /// Generic over T so a subclass can pass its own instance and get it back typed, without a
    /// cast.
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
    public List<InstrumentSourceDto> Sources { get; set; } = new();

    /// <summary>
    /// Hides the base From so callers of InstrumentDetailDto get a detail instance; Sources starts
    /// empty and is left for the caller to populate.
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
    /// Reads mapping.Source, so the Source navigation must be loaded before this is called.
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

/// <summary>
/// One price bar for Date; Volume stays null when no volume is known.
/// </summary>
public class QuoteBarDto
{
    public DateOnly Date { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal? Volume { get; set; }
    /// <summary>
    /// Days is copied through as supplied; this type does not derive it.
    /// </summary>
    public int Days { get; set; }
}

public class MarketRoutingDto
{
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
    /// <summary>
    /// Null when the source has no cooldown set.
    /// </summary>
    public DateTime? CooldownUntil { get; set; }
    public int ConsecutiveErrors { get; set; }
    public string? LastError { get; set; }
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
/// An instrument listed in MarketRouting.Behind; both dates may be null when no bar or coverage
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

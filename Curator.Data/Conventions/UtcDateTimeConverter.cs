using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Curator.Data.Conventions;

/// <summary>
/// Forces every <see cref="DateTime"/> written to SQLite to be UTC and tags reads accordingly,
/// so timestamps stay comparable regardless of the host's local timezone.
/// </summary>
public class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
{
    public UtcDateTimeConverter()
        : base(
            value => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc),
            value => DateTime.SpecifyKind(value, DateTimeKind.Utc))
    {
    }
}

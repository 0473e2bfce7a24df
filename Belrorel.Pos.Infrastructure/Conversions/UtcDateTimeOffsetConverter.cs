/*
 * EF Core converter that stores DateTimeOffset in UTC, truncated to whole microseconds, and
 * returns the values it reads in UTC.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Belrorel.Pos.Infrastructure.Conversions;

/// <summary>
/// Truncate DateTimeOffset to microsecond precision.
/// </summary>
public sealed class UtcDateTimeOffsetConverter : ValueConverter<DateTimeOffset, DateTimeOffset>
{
    public UtcDateTimeOffsetConverter()
        : base(
            value => Utc(value),
            value => value.ToUniversalTime())
    {
    }

    /// <summary>
    /// The value is converted to UTC first and then truncated, so 10:00:00.1234567+02:00 becomes
    /// 08:00:00.1234560+00:00.
    /// </summary>
    private static DateTimeOffset Utc(DateTimeOffset value)
    {
        var utc = value.ToUniversalTime();
        return utc.AddTicks(-(utc.Ticks % TimeSpan.TicksPerMicrosecond));
    }
}

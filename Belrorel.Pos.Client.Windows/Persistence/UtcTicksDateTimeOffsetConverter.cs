/*
 * EF Core converter for the till's SQLite file: an instant is stored as its UTC ticks, an integer
 * that sorts and compares in time order, and read back as a UTC DateTimeOffset.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Belrorel.Pos.Client.Windows.Persistence;

public sealed class UtcTicksDateTimeOffsetConverter : ValueConverter<DateTimeOffset, long>
{
    public UtcTicksDateTimeOffsetConverter()
        : base(value => value.UtcTicks, ticks => new DateTimeOffset(ticks, TimeSpan.Zero))
    {
    }
}

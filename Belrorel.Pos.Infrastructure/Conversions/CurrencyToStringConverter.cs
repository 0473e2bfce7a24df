/*
 * Stores a Currency as its ISO code string and rebuilds it on read through Currency.FromIso;
 * PosConventions applies it to every Currency property.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Infrastructure.Conversions;

public sealed class CurrencyToStringConverter : ValueConverter<Currency, string>
{
    public CurrencyToStringConverter()
        : base(c => c.IsoCode, s => Currency.FromIso(s))
    {
    }
}

/*
 * Maps Money to a bigint that holds only its minor units; reads rebuild the value with Money.Usd,
 * so the column stores no currency.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Infrastructure.Conversions;

public sealed class MoneyToLongConverter : ValueConverter<Money, long>
{
    public MoneyToLongConverter()
        : base(
            money => money.MinorUnits,
            value => Money.Usd(value))
    {
    }
}

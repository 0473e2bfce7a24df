/*
 * EF Core converter that stores an IdempotencyKey as its 26-character Ulid text (a TEXT column)
 * and parses it back on read.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.Conversions;

public sealed class IdempotencyKeyConverter : ValueConverter<IdempotencyKey, string>
{
    public IdempotencyKeyConverter()
        : base(key => key.ToString(), text => IdempotencyKey.Parse(text))
    {
    }
}

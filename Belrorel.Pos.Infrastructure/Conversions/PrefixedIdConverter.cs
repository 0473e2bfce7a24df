/*
 * Converts typed ID structs to byte columns; Create rebuilds an ID from the stored bytes.
 */
using System.Buffers.Binary;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.Conversions;

public sealed class PrefixedIdConverter<TId> : ValueConverter<TId, byte[]> where TId : struct, IPrefixedId
{
    /// <summary>Stores the Ulid's 16 bytes (a bytea column) and rebuilds the id from them.</summary>
    public PrefixedIdConverter()
        : base(id => id.Value.ToByteArray(), bytes => Create(bytes))
    {
    }

    /// <summary>
    /// Wraps the bytes in a Ulid and calls TId's Ulid constructor by reflection; if TId has no such
    /// constructor, Activator throws MissingMethodException.
    /// </summary>
    private static TId Create(byte[] value) =>
        (TId)Activator.CreateInstance(typeof(TId), new Ulid(value))!;
}

/*
 * Shared contract: a per-type prefix, not per-instance, plus the wrapped Ulid value.
 */
using Ulid = System.Ulid;

namespace Belrorel.Pos.Primitives.Ids;

public interface IPrefixedId
{
    static abstract string Prefix { get; }
    Ulid Value { get; }
}

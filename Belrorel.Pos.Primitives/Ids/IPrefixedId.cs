/*
 * The generic interface adds ordering by Ulid to the non-generic contract of a Value plus a
 * per-type static Prefix.
 * Shared contract: a per-type prefix, not per-instance, plus the wrapped Ulid value.
 */
using System;
using Ulid = System.Ulid;

namespace Belrorel.Pos.Primitives.Ids;

/// <summary>
/// A strongly-typed identifier that serializes to a prefixed Crockford Base32
/// string of the form "{prefix}_{ulid}", e.g. "txn_01HXZ3Q8K9V2M4N6P8R0S2T4V6".
/// </summary>
public interface IPrefixedId<TSelf> : IPrefixedId, IComparable<TSelf>
    where TSelf : struct, IPrefixedId<TSelf>
{
    /// <summary>
    /// As a default interface member, this is reached only through IComparable&lt;TSelf&gt;,
    /// including generic code constrained to it.
    /// </summary>
    int IComparable<TSelf>.CompareTo(TSelf other) => Value.CompareTo(other.Value);
}

public interface IPrefixedId
{
    Ulid Value { get; }
    static abstract string Prefix { get; }
}

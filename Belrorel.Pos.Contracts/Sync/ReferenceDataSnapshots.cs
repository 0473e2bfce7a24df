/*
 * Immutable reference-data records for terminals, with init-only properties so a snapshot cannot
 * change once built. Members marked required must be set in the object initializer, and
 * System.Text.Json rejects a payload that lacks one. Records link only by string ids: a barcode
 * names its variant, a category may name a parent category, and a tax class lists the ids of its
 * tax rates.
 */
using System;
using System.Collections.Generic;

namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// Customer snapshot replicated to terminals.
/// </summary>
public sealed record CustomerSnapshot
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public string FirstName { get; init; }

    public string LastName { get; init; }

    public string Email { get; init; }

    public string Phone { get; init; }

    public string? CompanyName { get; init; }

    public bool IsTaxExempt { get; init; }

    public string? Notes { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// Category tree node replicated to terminals.
/// </summary>
public sealed record CategorySnapshot
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Nullable, so a category may carry no parent id.
    /// </summary>
    public string? ParentId { get; init; }

    public int Position { get; init; }

    public string ColorHex { get; init; }

    public required bool IsActive { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// One barcode entry — a product can carry many.
/// </summary>
public sealed record BarcodeSnapshot
{
    public required string Id { get; init; }

    public required string VariantId { get; init; }

    public required string Barcode { get; init; }

    public required string Symbology { get; init; }

    public bool IsPrimary { get; init; }
}

/// <summary>
/// Atomic tax rate replicated to terminals. Effective window is materialized with each row.
/// </summary>
public sealed record TaxRateSnapshot
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Basis points are hundredths of a percent, so a value of 825 means 8.25%.
    /// </summary>
    public required int RateBasisPoints { get; init; }

    public required string Jurisdiction { get; init; }

    public bool IsCompound { get; init; }

    public required DateTimeOffset EffectiveFrom { get; init; }

    public DateTimeOffset? EffectiveUntil { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// Tax class = named bundle of atomic rates. The rates themselves live in <see cref="TaxRateSnapshot"/>.
/// </summary>
public sealed record TaxClassSnapshot
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required bool IsDefault { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two classes holding the same ids in
    /// different list instances are not equal.
    /// </summary>
    public required IReadOnlyList<string> RateIds { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }
}

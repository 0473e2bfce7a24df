/*
 * Defines immutable records for one catalog change and the quick-key button layout it can carry.
 * Every change has a type string, entity id and timestamp, plus one nullable snapshot property per
 * entity kind; nothing here enforces which one is set.
 */
namespace Belrorel.Pos.Contracts.Sync;

public sealed record CatalogChange
{
    /// <summary>
    /// A plain string, so any value is accepted and nothing checks it against the filled snapshot.
    /// </summary>
    public required string Type { get; init; }

    public required string EntityId { get; init; }

    public required DateTimeOffset OccurredAt { get; init; }

    public ProductSnapshot? Product { get; init; }

    public ProductVariantSnapshot? Variant { get; init; }

    public EmployeeSnapshot? Employee { get; init; }

    public StoreSnapshot? Store { get; init; }

    public CategorySnapshot? Category { get; init; }

    public BarcodeSnapshot? Barcode { get; init; }

    public TaxRateSnapshot? TaxRate { get; init; }

    public TaxClassSnapshot? TaxClass { get; init; }

    public CustomerSnapshot? Customer { get; init; }

    public QuickKeyLayoutSnapshot? QuickKeys { get; init; }
}

/// <summary>
/// Columns and Rows are plain ints with no range check.
/// </summary>
public sealed record QuickKeyLayoutSnapshot
{
    public required string LocationId { get; init; }

    public required int Columns { get; init; }

    public required int Rows { get; init; }

    public required IReadOnlyList<QuickKeyPageSnapshot> Pages { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }
}

public sealed record QuickKeyPageSnapshot
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required int Position { get; init; }

    public required IReadOnlyList<QuickKeySnapshot> Keys { get; init; }
}

public sealed record QuickKeySnapshot
{
    public required string Id { get; init; }

    /// <summary>
    /// Nothing here checks that Slot fits the layout grid.
    /// </summary>
    public required int Slot { get; init; }

    public required string ProductId { get; init; }

    public string? VariantId { get; init; }

    public string? Label { get; init; }

    /// <summary>
    /// Both colour fields are required, so a sender must supply each.
    /// </summary>
    public required string Color { get; init; }

    public required string ColorHex { get; init; }
}

/*
 * Represents one selectable option inside a modifier group, carrying the price change it applies
 * and its display order.
 */
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

/// <summary>
/// A single modifier option (e.g. "Add shot" @ +$0.75, or "Oat milk"
/// @ +$0.50). Belongs to exactly one group.
/// </summary>
public class Modifier
{
    public required ModifierId Id { get; init; }
    public required ModifierGroupId GroupId { get; init; }

    public required string Name { get; set; }

    /// <summary>
    /// Positive to charge extra; zero or negative for free/discount options
    /// (e.g. "no whip" at $0.00, or "regular size" at -$0.50 in a group
    /// that also has Large at +$0.00).
    /// </summary>
    public Money PriceAdjustment { get; set; }
    public int Position { get; set; }
    /// <summary>
    /// Defaults to true, so a new option is active unless its creator sets otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public ModifierGroup Group { get; init; } = null!;
}

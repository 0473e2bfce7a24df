/*
 * Defines a merchant-wide group of modifier options with selection limits, reused across products
 * and holding its options through Modifiers. IsRequired and MinSelections are separate fields.
 * With MinSelections 1 and MaxSelections 2, a total of one or two selections fits the limits. With
 * MaxSelections 0, any total at or above the minimum fits.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Catalog;

/// <summary>
/// A reusable group of modifier options (e.g. "Milk options", "Size",
/// "Add-ons"). Reusable across products. Edits during an open shift
/// require a manager override and are captured in the AuditLog
/// (POS SPEC §3.2: "Group edits require manager PIN").
/// </summary>
public class ModifierGroup
{
    public required ModifierGroupId Id { get; init; }
    public required MerchantId MerchantId { get; init; }

    public required string Name { get; set; }

    /// <summary>True if the cashier must select at least MinSelections options.</summary>
    public bool IsRequired { get; set; }

    /// <summary>Minimum total quantity across selected options (0 = optional).</summary>
    public int MinSelections { get; set; }

    /// <summary>Maximum total quantity (0 = no maximum).</summary>
    public int MaxSelections { get; set; }

    public bool IsActive { get; set; } = true;

    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public Merchant Merchant { get; init; } = null!;
    public ICollection<Modifier> Modifiers { get; init; } = [];
}

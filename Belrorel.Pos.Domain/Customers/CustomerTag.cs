/*
 * Defines merchant-scoped tags and the join rows that attach them to customers, which gives a
 * many-to-many link through CustomerTag.
 */
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Customers;

/// <summary>
/// Join table between Customer and Tag. Composite key (CustomerId, TagId).
/// AssignedAt set on insert — needed so the "assignment only" LWW rule
/// can be applied: two concurrent inserts with the same key keep the
/// earlier AssignedAt; a delete always wins.
/// </summary>
public class CustomerTag
{
    public required CustomerId CustomerId { get; init; }
    public required TagId TagId { get; init; }
    /// <summary>
    /// Init-only, so a later assignment of the same pair cannot move it. For example, concurrent
    /// inserts stamped t1 and a later t2 keep t1.
    /// </summary>
    public required DateTimeOffset AssignedAt { get; init; }

    public Customer Customer { get; init; } = null!;
    public Tag Tag { get; init; } = null!;
}

/// <summary>
/// Tag names are mutable and belong to one merchant, so renaming a tag changes it for every
/// customer linked through CustomerTags.
/// </summary>
public class Tag
{
    public required TagId Id { get; init; }
    public required MerchantId MerchantId { get; init; }
    public required string Name { get; set; }
    public string? ColorHex { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }

    public Merchant Merchant { get; init; } = null!;
    public ICollection<CustomerTag> CustomerTags { get; init; } = [];
}

/*
 * Records one discount applied to a sale; PercentageBasisPoints and FixedAmount may both be left
 * null, while AmountApplied must always be given.
 */
namespace Belrorel.Pos.Contracts.Sync;

public sealed record DiscountDto
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    public int? PercentageBasisPoints { get; init; }
    public long? FixedAmount { get; init; }
    public required long AmountApplied { get; init; }
    public string? Reason { get; init; }
    public string? ApprovedByEmployeeId { get; init; }
}

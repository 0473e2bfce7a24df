/*
 * Records one tax charged on a sale: its rate as a whole int and the charged Amount as a long.
 */
namespace Belrorel.Pos.Contracts.Sync;

public sealed record TaxAmountDto
{
    public required string Id { get; init; }
    public required string TaxRateId { get; init; }
    public required string Name { get; init; }
    public required int RateBasisPoints { get; init; }
    public bool IsCompound { get; init; }
    public required long Amount { get; init; }
}

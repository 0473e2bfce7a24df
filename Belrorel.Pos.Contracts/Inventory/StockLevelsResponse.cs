/*
 * One location's stock: a read-only list of per-variant on-hand counts, each with an optional
 * low-stock threshold.
 */
namespace Belrorel.Pos.Contracts.Inventory;

public sealed record StockLevelsResponse
{
    public required string LocationId { get; init; }
    public required IReadOnlyList<StockLevelDto> Levels { get; init; }
}

public sealed record StockLevelDto
{
    public required string VariantId { get; init; }
    public required int OnHand { get; init; }
    public int? LowStockThreshold { get; init; }
}

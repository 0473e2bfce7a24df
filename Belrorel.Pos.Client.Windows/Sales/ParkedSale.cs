/*
 * Holds one parked sale's summary for listing (label, owner, item count and minor-unit total),
 * with the whole cart kept as JSON in CartJson.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

public sealed class ParkedSale
{
    public required Guid Id { get; init; }
    public required string Label { get; init; }
    public required EmployeeId EmployeeId { get; init; }
    public required int ItemCount { get; init; }
    public required long TotalMinor { get; init; }
    public required string CartJson { get; init; }
    public required DateTimeOffset ParkedAt { get; init; }
}

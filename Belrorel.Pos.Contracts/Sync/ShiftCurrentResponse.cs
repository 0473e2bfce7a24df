/*
 * Describes the register shift currently open on a terminal: who opened it, its currency, its
 * opening float and its cash events.
 */
namespace Belrorel.Pos.Contracts.Sync;

public sealed record ShiftCurrentResponse
{
    public required string Id { get; init; }

    public required string MerchantId { get; init; }

    public required string LocationId { get; init; }

    public required string TerminalId { get; init; }

    public required string OpenedByEmployeeId { get; init; }

    public required string Currency { get; init; }

    /// <summary>
    /// This is a whole-number amount, read together with Currency.
    /// </summary>
    public required long OpeningFloatMinor { get; init; }

    public required DateTimeOffset OpenedAt { get; init; }

    public string? OpeningNote { get; init; }

    /// <summary>
    /// This list is required and has no default, so every construction must supply it, even if it
    /// is empty.
    /// </summary>
    public required IReadOnlyList<CashEventDto> CashEvents { get; init; }
}

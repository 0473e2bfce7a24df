/*
 * Request and response records for syncing one cashier shift: ShiftSyncRequest embeds its
 * CashEventDto list and optional DenominationCountDto counts, and ShiftSyncResponse returns the
 * acknowledged id with the cloud's timestamp. All members are init-only, so a built request cannot
 * change afterwards, and required members must be set in the object initializer. The JsonIgnore
 * attributes keep null denomination lists and a false training flag out of the serialized JSON.
 */
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// Cloud mirror of a local shift row, with every cash movement that belongs to it. The nested
/// cash events ride along so a shift is synced atomically — the cloud never sees the cash
/// drawer half-recorded.
/// </summary>
public sealed record ShiftSyncRequest
{
    /// <summary>Client-generated uuidv4 — doubles as the idempotency key.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Merchant, location and terminal ids are plain strings; nothing here checks their format.
    /// </summary>
    public required string MerchantId { get; init; }

    public required string LocationId { get; init; }

    public required string TerminalId { get; init; }

    public required string OpenedByEmployeeId { get; init; }

    /// <summary>
    /// Not required, so a request can be built without it and the value then stays null.
    /// </summary>
    public string? ClosedByEmployeeId { get; init; }

    /// <summary>3-letter ISO 4217 code.</summary>
    public required string Currency { get; init; }

    // Money is signed minor units.
    public required long OpeningFloatMinor { get; init; }

    public long? CountedClosingMinor { get; init; }

    public long? ExpectedClosingMinor { get; init; }

    public long? VarianceMinor { get; init; }

    public required DateTimeOffset OpenedAt { get; init; }

    public DateTimeOffset? ClosedAt { get; init; }

    public string? OpeningNote { get; init; }

    public string? ClosingNote { get; init; }

    /// <summary>
    /// Required only forces the property to be set; an empty list still satisfies it.
    /// </summary>
    public required IReadOnlyList<CashEventDto> CashEvents { get; init; }

    // Denominations are omitted on the wire when they are null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DenominationCountDto>? OpeningDenominations { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DenominationCountDto>? ClosingDenominations { get; init; }
}

/// <summary>One line of a cash count — a 50-LYD note, a 0.25-LYD coin, and so on.</summary>
public sealed record DenominationCountDto
{
    public required string Kind { get; init; }

    /// <summary>The denomination's face value in minor units.</summary>
    public required long ValueMinor { get; init; }

    /// <summary>
    /// Count is an int and ValueMinor a long, so ValueMinor * Count is computed in long: 3 notes of
    /// 5000 minor units give 15000.
    /// </summary>
    public required int Count { get; init; }
}

/// <summary>
/// One immutable entry in a shift's cash log — a drop, a pickup, or the opening float.
/// Signed amounts carry direction.
/// </summary>
public sealed record CashEventDto
{
    /// <summary>Client-generated uuidv4 — doubles as the idempotency key.</summary>
    public required string Id { get; init; }

    /// <summary>Stable wire string — see cloud CashEventType.</summary>
    public required string EventType { get; init; }

    public required long AmountMinor { get; init; }

    public required string EmployeeId { get; init; }

    public string? Reason { get; init; }

    public required DateTimeOffset RecordedAt { get; init; }

    public string? ApprovedByEmployeeId { get; init; }

    // Flagged on cashier training/demo shifts; omitted on the wire when false.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsTrainingMode { get; init; }
}

/// <summary>
/// What the cloud acknowledges: the echoed id plus the cloud's own arrival timestamp.
/// </summary>
public sealed record ShiftSyncResponse
{
    public required string Id { get; init; }

    /// <summary>
    /// Taken from the cloud's clock, so it can differ from the terminal's OpenedAt and RecordedAt
    /// values.
    /// </summary>
    public required DateTimeOffset ServerRecordedAt { get; init; }
}

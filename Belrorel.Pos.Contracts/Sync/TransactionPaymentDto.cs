/*
 * Describes one tender line of a synced sale as an immutable record that System.Text.Json
 * serializes by property. Core fields are required, while tender-specific detail sits in optional
 * nullable properties left null for other tender kinds. The manual-entry and hold properties carry
 * ignore conditions, so their default values are left out of the written JSON.
 */
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// One tender line on a sale. Optional bonus payload for
/// card (card brand/last-4/entry method/processor reference)
/// and check (<see cref="CheckNumber"/>) tenders per
/// architecture-decisions.md Decisions 2 and 3; cash bonus
/// (change-given) defaults to null. <see cref="ManualEntry"/>
/// / <see cref="ApprovedByEmployeeId"/> are BR-09 audit fields
/// on a manual card entry.
/// </summary>
public sealed record TransactionPaymentDto
{
    /// <summary>
    /// Because these are required members, every object initializer must set them, and
    /// System.Text.Json deserialization fails when any of them is missing from the JSON.
    /// </summary>
    public required string Id { get; init; }
    public required string TenderType { get; init; }
    /// <summary>
    /// Amount is a whole number, and no range or sign is checked here.
    /// </summary>
    public required long Amount { get; init; }
    public long? ChangeGiven { get; init; }
    public long? TipAmount { get; init; }
    public required string Status { get; init; }
    public required string IdempotencyKey { get; init; }
    public required DateTimeOffset RecordedAt { get; init; }

    // Card-tender bonus payload. Null for cash, check, and any
    // non-authoritative tender kind.
    public string? CardBrandSnapshot { get; init; }
    public string? CardLast4Snapshot { get; init; }
    public string? CardEntryMethod { get; init; }
    public string? ProcessorReference { get; init; }

    // Check-tender bonus payload. Null for cash, card, and any
    // non-authoritative tender kind.
    public string? CheckNumber { get; init; }

    // Gift-card / prepaid bonus payload. Null for non-authoritative kinds.
    public string? GiftCardId { get; init; }

    // BR-09 manual-entry audit. Defaulted (false/null) for every
    // older caller and for non-card tenders; the matching
    // <c>@-prefixed</c> columns on <c>transaction_payment</c> default
    // the same way so legacy rows synchronise unchanged. Both fields
    // are employee UUIDs and must not appear in log output (BR-18).
    //
    // The JSON shape omits these when absent (mirrors
    // <c>ReportSyncAuditRow.DeviceName</c>) so a pre-feature
    // client's canonical bytes are unchanged.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ManualEntry { get; init; } = false;

    /// <summary>
    /// For a string the default is null, so this condition omits the property exactly when it is
    /// null, the same as HoldId below. When the key is absent on read, the initializer value stays.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ApprovedByEmployeeId { get; init; } = null;

    // HoldId — set when payment is synced as part of a two-phase sale hold finalize.
    // Omits (NULL) for regular transactions.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HoldId { get; init; } = null;
}

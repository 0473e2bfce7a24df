/*
 * Reply to a receipt email request, with a free-form status and optional identifiers.
 */
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Receipts;

/// <summary>Explicit envelope so MAUI can distinguish worker deferral from provider acceptance and surface errors.</summary>
public sealed record ReceiptEmailResponse
{
    public required string Status { get; init; }

    /// <summary>
    /// Unlike ReceiptKind, this is written to the JSON even when null.
    /// </summary>
    public string? ProviderMessageId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReceiptKind { get; init; }
}

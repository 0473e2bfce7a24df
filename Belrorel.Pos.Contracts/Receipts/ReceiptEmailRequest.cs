/*
 * Request body asking the server to email a customer receipt, carrying the recipient, subject and
 * ready-made plain-text and HTML bodies. When serialized with System.Text.Json, only RefundId is
 * left out when null, while a null TransactionId is still written.
 */
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Receipts;

/// <summary>
/// POST /api/v1/receipts/email — request to send a receipt email for a sale or a refund.
/// </summary>
public sealed record ReceiptEmailRequest
{
    /// <summary>Merchant whose SMTP configuration signs the outbound message.</summary>
    public required string MerchantId { get; init; }

    /// <summary>Sale transaction ULID (01J…). Exactly one of TransactionId or RefundId must be non-empty.</summary>
    public string? TransactionId { get; init; }

    /// <summary>Refund ULID. Exactly one of TransactionId or RefundId must be non-empty.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RefundId { get; init; }

    public required string ReceiptNumber { get; init; }

    public required string ToEmail { get; init; }

    public required string Subject { get; init; }

    /// <summary>
    /// Both bodies are required members, so neither can be left unset when the record is
    /// constructed.
    /// </summary>
    public required string PlainTextBody { get; init; }

    public required string HtmlBody { get; init; }
}

/*
 * Request and status shapes for a card payment: a terminal sends PaymentStartRequest and reads
 * PaymentStatusResponse, which echoes amount and currency and adds tip and card details. Both are
 * immutable records, and their required members must be set when built and present when
 * System.Text.Json reads them.
 */
namespace Belrorel.Pos.Contracts.Payments;

public sealed record PaymentStartRequest
{
    public required string MerchantId { get; init; }
    public required string TerminalId { get; init; }

    /// <summary>
    /// Charge amount, minor units.
    /// </summary>
    public required long AmountMinor { get; init; }
    public required string Currency { get; init; }
    /// <summary>
    /// Not required, so it is false when omitted.
    /// </summary>
    public bool EnableTipping { get; init; }
}

public sealed record PaymentStatusResponse
{
    public required string PaymentIntentId { get; init; }
    /// <summary>
    /// A free string with no fixed set of values here, so callers compare text.
    /// </summary>
    public required string Status { get; init; }
    public required long AmountMinor { get; init; }
    public required string Currency { get; init; }
    public string? LastError { get; init; }

    /// <summary>Tip amount in minor units. Zero when the customer
    /// declined to tip.</summary>
    public long TipAmountMinor { get; init; }

    /// <summary>Card brand (AMEX/VISA/MASTERCARD/MADA/etc.).
    /// Null for cash sales.</summary>
    public string? CardBrand { get; init; }

    /// <summary>Last-4 PAN digits. Never the full PAN — PCI scope.</summary>
    public string? CardLast4 { get; init; }

    /// <summary>CHIP / CONTACTLESS / MANUALLY_ENTERED.</summary>
    public string? EntryMethod { get; init; }

    /// <summary>ID of the recorded sales transaction. Null while the
    /// payment is still in-flight.</summary>
    public string? RecordedTransactionId { get; init; }
}

/*
 * Holds the top-of-receipt text as plain strings and a timestamp, with no formatting or
 * validation. Required members must be given at construction, and each optional one stays null
 * when omitted.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// The business/location block and the per-sale identity (receipt number,
/// client-recorded timestamp, cashier and terminal name) at the top of a printed
/// receipt. <see cref="MerchantName"/> is required; the location, address, phone,
/// customer, header-text and tax-number fields are optional.
/// </summary>
public sealed record ReceiptHeader
{
    public required string MerchantName { get; init; }

    public string? LocationName { get; init; }

    public string? AddressLine1 { get; init; }

    public string? AddressLine2 { get; init; }

    public string? CityRegionPostal { get; init; }

    public string? Phone { get; init; }

    public required string ReceiptNumber { get; init; }

    /// <summary>
    /// DateTimeOffset stores its UTC offset with the local time, so the recorded moment stays
    /// unambiguous whichever machine prints it.
    /// </summary>
    public required DateTimeOffset ClientRecordedAt { get; init; }

    public required string CashierName { get; init; }

    public required string TerminalName { get; init; }

    public string? CustomerName { get; init; }

    public string? HeaderText { get; init; }

    public string? TaxNumber { get; init; }
}

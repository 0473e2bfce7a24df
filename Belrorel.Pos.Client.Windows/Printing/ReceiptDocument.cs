/*
 * Groups everything needed to print one sale into an init-only record, so a renderer reads a
 * snapshot that cannot change under it. The header, line items, totals, payments and footer must
 * all be set in the object initializer or the code does not compile. The template and flags are
 * optional and fall back to defaults.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// Pure view-model for a printed sale receipt: an immutable snapshot of the
/// header, line items, totals, payments and footer, consumed by
/// <see cref="IReceiptRenderer"/>.
/// <para>
/// The <see cref="IsReprint"/> flag lets a reprint be told apart from an original
/// print on paper; the caller decides, the document just carries the flag.
/// </para>
/// </summary>
public sealed record ReceiptDocument
{
    /// <summary>
    /// Banner text for a receipt printed while <see cref="IsTraining"/> is set.
    /// </summary>
    public const string TrainingBanner = "TRAINING — NOT A VALID RECEIPT";

    public required ReceiptHeader Header { get; init; }

    /// <summary>
    /// Record equality compares this list and Payments by reference, so equal items held in
    /// different list instances make two documents unequal.
    /// </summary>
    public required IReadOnlyList<ReceiptLineItem> LineItems { get; init; }

    public required ReceiptTotals Totals { get; init; }

    public required IReadOnlyList<ReceiptPaymentLine> Payments { get; init; }

    public required ReceiptFooter Footer { get; init; }

    /// <summary>
    /// Rendering template. Defaults to <see cref="Printing.ReceiptTemplate.Standard"/>;
    /// another template can be swapped in when constructing the document.
    /// </summary>
    public ReceiptTemplate Template { get; init; } = ReceiptTemplate.Standard;

    /// <summary>
    /// When <see langword="true"/>, the document is a reprint of an earlier receipt
    /// rather than an original print.
    /// </summary>
    public bool IsReprint { get; init; }

    /// <summary>
    /// Left unset, Kind holds the default value of ReceiptKind, and nothing here ties it to
    /// IsReprint.
    /// </summary>
    public ReceiptKind Kind { get; init; }

    /// <summary>
    /// Optional: null when not supplied, whatever Kind or IsReprint hold.
    /// </summary>
    public string? OriginalReceiptNumber { get; init; }

    public string? Reason { get; init; }

    public bool IsTraining { get; init; }
}

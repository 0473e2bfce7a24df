/*
 * Holds a shop's editable receipt wording as an immutable record and derives what prints from it.
 * Header and footer text are split into at most four lines, the footer falls back to a default,
 * and the rename permission is read from free text.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>The staff-editable wording on every printed receipt: the header and footer text, the tax number,
/// and who may rename custom items.</summary>
public sealed record StoreReceiptText
{
    /// <summary>The most lines <see cref="Lines"/> keeps.</summary>
    public const int MaxLines = 4;

    /// <summary>
    /// Shared default used when nothing is stored or the file can't be read; every property on it
    /// is null.
    /// </summary>
    public static readonly StoreReceiptText Empty = new();

    /// <summary>Text broken into its display lines: whitespace trimmed, blank lines dropped, and only the
    /// first <see cref="MaxLines"/> kept.</summary>
    public static IReadOnlyList<string> Lines(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Replace("\r", string.Empty)
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Take(MaxLines)
                .ToArray();

    /// <summary>A few free lines of the shop's own wording for the top of a receipt: a tagline, a trading
    /// name, a returns note. For a registration or VAT number use <see cref="TaxNumber"/>.</summary>
    public string? ReceiptHeader { get; init; }

    /// <summary>Printed at the bottom of every customer receipt. Blank prints the standard "Thank you!".</summary>
    public string? ReceiptFooter { get; init; }

    /// <summary>The shop's tax/VAT/Companies House number.</summary>
    public string? TaxNumber { get; init; }

    /// <summary>Who's allowed to rename a custom item (ad-hoc food, a donation, a service charge)
    /// at the till: "admin" or "everyone".</summary>
    public string? CustomItemRenameRole { get; init; }

    /// <summary>
    /// Only "everyone", in any case and with surrounding spaces, grants renaming; null, blank or
    /// any other value, "admin" included, gives false.
    /// </summary>
    public bool EveryoneMayRenameCustomItems =>
        string.Equals(CustomItemRenameRole?.Trim(), "everyone", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A whitespace-only footer counts as blank, so "   " also prints "Thank you!".
    /// </summary>
    public string FooterOrDefault => string.IsNullOrWhiteSpace(ReceiptFooter) ? "Thank you!" : ReceiptFooter;
}

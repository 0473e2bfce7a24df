/*
 * Lays out a receipt document top to bottom through one EscPosBuilder: optional drawer kick,
 * centred banners and shop header, left-aligned number and staff details, items, totals, payments
 * with summed change, a reason, an optional centred footer, then a cut. Every string passes
 * through the builder, so wrapping and ASCII folding apply to all of it.
 */
using System.Globalization;

namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>
/// Draws a <see cref="ReceiptDocument"/> as ESC/POS bytes.
/// </summary>
/// <remarks>
/// What's on the ticket, and in what order, comes from the document; this class only decides how to draw it —
/// lines and cuts rather than pixels.
/// </remarks>
public static class EscPosReceiptFormatter
{
    /// <summary>
    /// Characters per line: 48 on an 80 mm roll, 32 on 58 mm. <see cref="PaperColumns"/> is the default, 80 mm.
    /// </summary>
    public const int PaperColumns80 = 48;
    public const int PaperColumns58 = 32;
    /// <summary>
    /// Used when a caller passes no width; a 58 mm printer must be given PaperColumns58, or its
    /// lines are laid out at 48 columns.
    /// </summary>
    public const int PaperColumns = PaperColumns80;

    /// <summary>
    /// The receipt as one print job, opening the drawer on <paramref name="drawerPin"/> first when one is given.
    /// </summary>
    public static byte[] Format(
        ReceiptDocument document,
        int columns = PaperColumns,
        int? drawerPin = null
    )
    {
        var b = new EscPosBuilder(columns);
        // The kick follows the reset but comes before any text, so the drawer opens as printing
        // starts; a pin other than 2 or 5 throws before any bytes are returned.
        if (drawerPin is { } pin)
        {
            b.DrawerKick(pin);
        }

        b.Center();
        if (document.IsReprint)
        {
            b.Bold("*** REPRINT ***").Blank();
        }

        if (document.IsTraining)
        {
            b.Bold("TRAINING — NOT A VALID RECEIPT").Blank();
        }

        var header = document.Header;
        // The shop name prints double size, so it wraps at half the columns: 24 on an 80 mm roll.
        b.Text(header.MerchantName, EscPosCommands.StyleDouble);

        // Blank header lines are skipped rather than printed empty.
        b.Text(NullIfBlank(header.LocationName));
        b.Text(NullIfBlank(header.AddressLine1));
        b.Text(NullIfBlank(header.AddressLine2));
        b.Text(NullIfBlank(header.CityRegionPostal));
        b.Text(NullIfBlank(header.Phone));
        // Free header text is capped at four lines, with blank ones removed.
        foreach (var headerLine in StoreReceiptText.Lines(header.HeaderText))
        {
            b.Text(headerLine);
        }

        if (!string.IsNullOrWhiteSpace(header.TaxNumber))
        {
            b.Text("Tax ID: " + header.TaxNumber.Trim());
        }

        if (document.Kind == ReceiptKind.Refund)
        {
            b.Blank().Text("REFUND", EscPosCommands.StyleDouble);
        }

        // Everything from the receipt number onward is left-aligned; that alignment stays until
        // the footer calls Center.
        b.Blank().Left();
        var numberLabel = document.Kind == ReceiptKind.Refund ? "Refund #" : "Receipt #";
        b.Text(numberLabel + header.ReceiptNumber);
        var original = document.OriginalReceiptNumber;
        // Printed only when an original number is set and non-empty.
        if (original is { Length: > 0 })
        {
            b.Text("Original receipt #" + original);
        }

        // Local time, because the slip is what a customer reads.
        b.Text(header.ClientRecordedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        b.Text("Cashier: " + header.CashierName);
        // Only null skips the customer line; an empty name still prints "Customer: ".
        if (header.CustomerName is { } customer)
        {
            b.Text("Customer: " + customer);
        }

        b.Text("Terminal: " + header.TerminalName);
        b.Separator();

        foreach (var line in document.LineItems)
        {
            WriteLineItem(b, line);
        }

        b.Separator();
        WriteTotals(b, document.Totals, document.Kind);

        if (document.Payments.Count > 0)
        {
            b.Blank();
            foreach (var payment in document.Payments)
            {
                WritePaymentLine(b, payment, document.Kind);
            }

            // The change handed back across every tender, printed only when there was some.
            var change = document.Payments
                .Where(p => p.ChangeGiven is { MinorUnits: > 0 })
                .Select(p => p.ChangeGiven!.Value)
                .ToList();
            // Aggregate without a seed throws on an empty list, which this count check prevents.
            // Example: 2.00 change on one tender and 0.50 on another prints a single "Change" line
            // for 2.50.
            if (change.Count > 0)
            {
                b.TwoColumn("Change", change.Aggregate((a, c) => a + c).ToString());
            }
        }

        if (document.Reason is { Length: > 0 } reason)
        {
            b.Blank().Text("Reason: " + reason);
        }

        // The Compact template ends after the payments and reason, with no footer.
        if (document.Template != ReceiptTemplate.Compact)
        {
            WriteFooter(b, document.Footer);
        }

        return b.Cut().ToArray();
    }

    /// <summary>
    /// Whitespace-only text becomes null, so Text prints nothing for it; non-blank text is passed
    /// on untrimmed.
    /// </summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    private static void WriteLineItem(EscPosBuilder b, ReceiptLineItem line)
    {
        // "2 x Espresso" rather than a separate count — a ticket is read down a kitchen pass at a glance.
        var name = line.Quantity > 1 ? $"{line.Quantity} x {line.Name}" : line.Name;
        b.TwoColumn(name, line.LineTotal.ToString());

        if (line.Quantity > 1)
        {
            b.Text($"  @ {line.UnitPrice}");
        }

        if (line.Discount is { } discount)
        {
            b.TwoColumn("  Discount", $"-{discount}");
        }

        // The item's note prints under it, one indented line per note line.
        if (!string.IsNullOrWhiteSpace(line.Note))
        {
            // Each note line gets its own two-space indent, which Wrap repeats on that line's
            // wrapped pieces; a blank line inside a note prints as just the indent.
            foreach (var noteLine in line.Note.Split('\n'))
            {
                b.Text("  " + noteLine.TrimEnd('\r'));
            }
        }
    }

    /// <summary>The itemised tax lines when there are any, otherwise one tax total.</summary>
    private static void WriteTotals(EscPosBuilder b, ReceiptTotals totals, ReceiptKind kind)
    {
        b.TwoColumn("Subtotal", totals.Subtotal.ToString());

        // Zero amounts are left off; a non-zero discount prints with a leading minus.
        if (totals.DiscountTotal.MinorUnits != 0)
        {
            b.TwoColumn("Discount", $"-{totals.DiscountTotal}");
        }

        if (totals.TaxLines.Count > 0)
        {
            foreach (var tax in totals.TaxLines)
            {
                b.TwoColumn(tax.Label, tax.Amount.ToString());
            }
        }
        else if (totals.TaxTotal.MinorUnits != 0)
        {
            b.TwoColumn("Tax", totals.TaxTotal.ToString());
        }

        if (totals.TipTotal.MinorUnits != 0)
        {
            b.TwoColumn("Tip", totals.TipTotal.ToString());
        }

        // The total is the only emphasized line; a refund prints "REFUND TOTAL" in its place.
        b.TwoColumn(kind == ReceiptKind.Refund ? "REFUND TOTAL" : "TOTAL", totals.Total.ToString(), EscPosCommands.StyleEmphasized);
    }

    private static void WritePaymentLine(EscPosBuilder b, ReceiptPaymentLine payment, ReceiptKind kind)
    {
        // The card brand and last four digits are added only when both are present and non-empty.
        var tender = payment.CardBrand is { Length: > 0 } brand && payment.CardLast4 is { Length: > 0 } last4
            ? $"{payment.TenderLabel} {brand} ****{last4}"
            : payment.TenderLabel;

        var label = kind == ReceiptKind.Refund ? $"Refunded to {tender}" : tender;
        b.TwoColumn(label, payment.Amount.ToString());
        if (payment.Note is { Length: > 0 } note)
        {
            b.Text(note);
        }
    }

    private static void WriteFooter(EscPosBuilder b, ReceiptFooter footer)
    {
        // Nothing to print when neither a thank-you message nor a return policy is set.
        if (string.IsNullOrWhiteSpace(footer.ThankYouMessage) && string.IsNullOrWhiteSpace(footer.ReturnPolicy))
        {
            return;
        }

        b.Blank().Center();
        foreach (var line in StoreReceiptText.Lines(footer.ThankYouMessage))
        {
            b.Text(line);
        }

        // The return policy prints after the thank-you lines and is not capped at four lines.
        b.Text(NullIfBlank(footer.ReturnPolicy));
        b.Left();
    }
}

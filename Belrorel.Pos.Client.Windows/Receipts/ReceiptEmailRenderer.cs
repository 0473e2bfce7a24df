/*
 * Builds the email form of a receipt. Render composes a subject from the merchant name, the
 * receipt kind and the receipt number, and pairs it with a plain-text body and an HTML body. The
 * two bodies come from two parallel passes over the same ReceiptDocument. Both passes write the
 * same sections in the same order: training banner, store header, receipt identity, items, totals,
 * payments, reason and footer. They share NumberLabel, TotalLabel and TwoCol, so the wording and
 * the 42-column alignment match, and a change to one pass usually needs the mirror change in the
 * other.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Belrorel.Pos.Client.Windows.Printing;

namespace Belrorel.Pos.Client.Windows.Receipts;

/// <summary>
/// Render a <see cref="ReceiptDocument"/> into email-friendly text: a
/// plain-text body (the same monospace look as the printed receipt) plus a
/// minimal HTML body for clients that render it. The HTML escapes all
/// free-text caption values itself (never trusting a value to be HTML-safe).
/// </summary>
public static class ReceiptEmailRenderer
{
    /// <summary>
    /// Result of Render: Subject is shared by both bodies, while PlainText and Html are complete
    /// bodies built separately rather than one derived from the other.
    /// </summary>
    public sealed record Rendered(string Subject, string PlainText, string Html);

    /// <summary>
    /// The two body builders read only their argument and share no state, so the order in which
    /// they run does not matter.
    /// </summary>
    public static Rendered Render(ReceiptDocument document)
    {
        var isRefund = document.Kind == ReceiptKind.Refund;
        // The subject is plain text and is not escaped; with merchant name M and receipt number
        // 1042 it reads "M refund receipt #1042" for a refund and "M receipt #1042" otherwise.
        var subject = document.Header.MerchantName + (isRefund ? " refund receipt #" : " receipt #") + document.Header.ReceiptNumber;
        return new Rendered(subject, RenderPlainText(document), RenderHtml(document));
    }

    private static string RenderPlainText(ReceiptDocument document)
    {
        var sb = new StringBuilder();

        // The training banner is written first so it is the first line a reader sees, and a blank
        // line separates it from the store header.
        if (document.IsTraining)
        {
            sb.AppendLine("TRAINING — NOT A VALID RECEIPT");
            sb.AppendLine();
        }

        sb.AppendLine(document.Header.MerchantName);
        // Optional header fields are skipped when null, empty or whitespace-only, so a store with
        // no address leaves no empty line in its place.
        if (!string.IsNullOrWhiteSpace(document.Header.LocationName)) sb.AppendLine(document.Header.LocationName);
        if (!string.IsNullOrWhiteSpace(document.Header.AddressLine1)) sb.AppendLine(document.Header.AddressLine1);
        if (!string.IsNullOrWhiteSpace(document.Header.CityRegionPostal)) sb.AppendLine(document.Header.CityRegionPostal);
        if (!string.IsNullOrWhiteSpace(document.Header.Phone)) sb.AppendLine(document.Header.Phone);
        // Free-form header text is split by StoreReceiptText.Lines and each line is written as is,
        // after the fixed address fields and before the tax ID.
        foreach (var line in StoreReceiptText.Lines(document.Header.HeaderText)) sb.AppendLine(line);
        if (!string.IsNullOrWhiteSpace(document.Header.TaxNumber)) sb.AppendLine($"Tax ID: {document.Header.TaxNumber.Trim()}");

        sb.AppendLine();
        // NumberLabel picks the prefix, so a refund numbered 1042 prints "Refund #1042" and a sale
        // prints "Receipt #1042".
        sb.AppendLine($"{NumberLabel(document)}{document.Header.ReceiptNumber}");
        // The original receipt reference appears only for refunds with a non-empty original
        // number; a sale document that has one set still leaves it out.
        if (document.Kind == ReceiptKind.Refund && document.OriginalReceiptNumber is { Length: > 0 } originalReceipt)
            sb.AppendLine($"For receipt #{originalReceipt}");
        // The timestamp is converted to this machine's local zone and formatted with a fixed
        // pattern under the invariant culture, so the output does not follow the user's regional
        // settings.
        sb.AppendLine(document.Header.ClientRecordedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        sb.AppendLine($"Cashier: {document.Header.CashierName}");
        // Only a null customer is skipped here; an empty name still prints the "Customer:" label,
        // unlike the whitespace checks on the header fields.
        if (document.Header.CustomerName is { } customer) sb.AppendLine($"Customer: {customer}");
        sb.AppendLine($"Terminal: {document.Header.TerminalName}");

        // The 42 dashes match the TwoCol width, so the separators line up with the two-column
        // rows.
        sb.AppendLine(new string('-', 42));
        foreach (var line in document.LineItems)
        {
            // The quantity prefix and the "@" unit-price row appear only when quantity is above 1;
            // three of an item with unit price U print "3 x Name" with the line total, then "  @
            // U".
            var quantity = line.Quantity > 1 ? $"{line.Quantity} x {line.Name}" : line.Name;
            sb.AppendLine(TwoCol(quantity, line.LineTotal.ToString()));
            if (line.Quantity > 1)
                sb.AppendLine($"  @ {line.UnitPrice}");
            if (line.Discount is { } discount)
                sb.AppendLine(TwoCol("  Discount", $"-{discount}"));
        }
        sb.AppendLine(new string('-', 42));

        sb.AppendLine(TwoCol("Subtotal", document.Totals.Subtotal.ToString()));
        // Discount, tax and tip rows print only when their minor-unit amount is non-zero, while
        // Subtotal and the total always print.
        if (document.Totals.DiscountTotal.MinorUnits != 0)
            sb.AppendLine(TwoCol("Discount", $"-{document.Totals.DiscountTotal}"));
        // Itemized tax lines take precedence: the single "Tax" row prints only when there are no
        // tax lines and the tax total is non-zero, so tax never appears twice.
        if (document.Totals.TaxLines.Count > 0)
        {
            foreach (var taxLine in document.Totals.TaxLines)
                sb.AppendLine(TwoCol(taxLine.Label, taxLine.Amount.ToString()));
        }
        else if (document.Totals.TaxTotal.MinorUnits != 0)
        {
            sb.AppendLine(TwoCol("Tax", document.Totals.TaxTotal.ToString()));
        }
        if (document.Totals.TipTotal.MinorUnits != 0)
            sb.AppendLine(TwoCol("Tip", document.Totals.TipTotal.ToString()));
        sb.AppendLine(TwoCol(TotalLabel(document), document.Totals.Total.ToString()));

        if (document.Payments.Count > 0)
        {
            sb.AppendLine();
            foreach (var payment in document.Payments)
            {
                // The card suffix is added only when both the brand and the last four digits are
                // non-empty; otherwise only the tender label is printed.
                var tenderLine = payment.CardBrand is { Length: > 0 } brand && payment.CardLast4 is { Length: > 0 } last4
                    ? $"{payment.TenderLabel} {brand} ****{last4}"
                    : payment.TenderLabel;
                // On refunds every tender row starts with "Refunded to ", which lengthens the left
                // column and can make TwoCol truncate it.
                var prefix = document.Kind == ReceiptKind.Refund ? "Refunded to " : string.Empty;
                sb.AppendLine(TwoCol(prefix + tenderLine, payment.Amount.ToString()));
                if (payment.Note is { Length: > 0 } note)
                    sb.AppendLine(note);
                // Change gets a row only when it is present and positive; a null or zero amount
                // adds nothing.
                if (payment.ChangeGiven is { } changeGiven && changeGiven.MinorUnits > 0)
                    sb.AppendLine(TwoCol("Change", changeGiven.ToString()));
            }
        }

        // The Reason block and the footer block each start with a blank line and print only when
        // their text is non-empty; a footer message of only whitespace counts as empty.
        if (document.Reason is { Length: > 0 } reason)
        {
            sb.AppendLine();
            sb.AppendLine($"Reason: {reason}");
        }

        if (!string.IsNullOrWhiteSpace(document.Footer.ThankYouMessage))
        {
            sb.AppendLine();
            sb.AppendLine(document.Footer.ThankYouMessage);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Mirrors RenderPlainText section by section, but every value taken from the document, and
    /// every padded TwoCol row, goes through Html before it is written.
    /// </summary>
    private static string RenderHtml(ReceiptDocument document)
    {
        var sb = new StringBuilder();
        // One outer div sets a monospace font and a 480px width cap for the whole body, and the
        // final Append before return closes it.
        sb.Append("<div style=\"font-family:ui-monospace,Menlo,Consolas,monospace;max-width:480px;\">");

        if (document.IsTraining)
            sb.Append($"<div style=\"font-weight:bold;\">{Html("TRAINING — NOT A VALID RECEIPT")}</div>");

        sb.Append($"<h2 style=\"margin:0 0 4px 0;\">{Html(document.Header.MerchantName)}</h2>");
        if (!string.IsNullOrWhiteSpace(document.Header.LocationName)) sb.Append($"<div>{Html(document.Header.LocationName)}</div>");
        if (!string.IsNullOrWhiteSpace(document.Header.AddressLine1)) sb.Append($"<div>{Html(document.Header.AddressLine1)}</div>");
        if (!string.IsNullOrWhiteSpace(document.Header.CityRegionPostal)) sb.Append($"<div>{Html(document.Header.CityRegionPostal)}</div>");
        if (!string.IsNullOrWhiteSpace(document.Header.Phone)) sb.Append($"<div>{Html(document.Header.Phone)}</div>");
        foreach (var line in StoreReceiptText.Lines(document.Header.HeaderText)) sb.Append($"<div>{Html(line)}</div>");
        if (!string.IsNullOrWhiteSpace(document.Header.TaxNumber)) sb.Append($"<div>Tax ID: {Html(document.Header.TaxNumber.Trim())}</div>");

        sb.Append("<hr/>");
        sb.Append($"<div>{NumberLabel(document)}{Html(document.Header.ReceiptNumber)}</div>");
        if (document.Kind == ReceiptKind.Refund && document.OriginalReceiptNumber is { Length: > 0 } originalReceipt)
            sb.Append($"<div>For receipt #{Html(originalReceipt)}</div>");
        // The timestamp is escaped like every other value, even though the fixed pattern yields
        // only digits, dashes, a space and a colon.
        sb.Append($"<div>{Html(document.Header.ClientRecordedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))}</div>");
        sb.Append($"<div>Cashier: {Html(document.Header.CashierName)}</div>");
        if (document.Header.CustomerName is { } customer) sb.Append($"<div>Customer: {Html(customer)}</div>");
        sb.Append($"<div>Terminal: {Html(document.Header.TerminalName)}</div>");

        sb.Append("<hr/>");
        // Until the closing pre, rows are written with AppendLine instead of as divs:
        // white-space:pre keeps the newlines and the TwoCol padding, and font:inherit keeps the
        // monospace font of the outer div.
        sb.Append("<pre style=\"font:inherit;margin:0;white-space:pre;\">");
        foreach (var line in document.LineItems)
        {
            var quantity = line.Quantity > 1 ? $"{line.Quantity} x {line.Name}" : line.Name;
            // TwoCol pads before Html escapes, so widths are measured on visible characters; an
            // ampersand counts as one column even though the markup holds "&amp;", and a browser
            // shows it as one character.
            sb.AppendLine(Html(TwoCol(quantity, line.LineTotal.ToString())));
            if (line.Quantity > 1)
                sb.AppendLine(Html($"  @ {line.UnitPrice}"));
            if (line.Discount is { } discount)
                sb.AppendLine(Html(TwoCol("  Discount", $"-{discount}")));
        }
        // The hr above opens the item list; this 42-dash line, inside the pre, divides the items
        // from the totals.
        sb.AppendLine(new string('-', 42));
        sb.AppendLine(Html(TwoCol("Subtotal", document.Totals.Subtotal.ToString())));
        if (document.Totals.DiscountTotal.MinorUnits != 0)
            sb.AppendLine(Html(TwoCol("Discount", $"-{document.Totals.DiscountTotal}")));
        if (document.Totals.TaxLines.Count > 0)
        {
            foreach (var taxLine in document.Totals.TaxLines)
                sb.AppendLine(Html(TwoCol(taxLine.Label, taxLine.Amount.ToString())));
        }
        else if (document.Totals.TaxTotal.MinorUnits != 0)
        {
            sb.AppendLine(Html(TwoCol("Tax", document.Totals.TaxTotal.ToString())));
        }
        if (document.Totals.TipTotal.MinorUnits != 0)
            sb.AppendLine(Html(TwoCol("Tip", document.Totals.TipTotal.ToString())));
        // The strong tags wrap the escaped row from outside, so they stay as markup while the
        // padded text inside them is escaped.
        sb.AppendLine($"<strong>{Html(TwoCol(TotalLabel(document), document.Totals.Total.ToString()))}</strong>");

        if (document.Payments.Count > 0)
        {
            // An empty line inside the pre gives the same gap before the payments that the
            // plain-text body gets from its blank line.
            sb.AppendLine();
            foreach (var payment in document.Payments)
            {
                var tenderLine = payment.CardBrand is { Length: > 0 } brand && payment.CardLast4 is { Length: > 0 } last4
                    ? $"{payment.TenderLabel} {brand} ****{last4}"
                    : payment.TenderLabel;
                var prefix = document.Kind == ReceiptKind.Refund ? "Refunded to " : string.Empty;
                sb.AppendLine(Html(TwoCol(prefix + tenderLine, payment.Amount.ToString())));
                if (payment.Note is { Length: > 0 } note)
                    sb.AppendLine(Html(note));
                if (payment.ChangeGiven is { } changeGiven && changeGiven.MinorUnits > 0)
                    sb.AppendLine(Html(TwoCol("Change", changeGiven.ToString())));
            }
        }

        // The pre closes before the reason and the footer, which use normal paragraph flow.
        sb.Append("</pre>");

        if (document.Reason is { Length: > 0 } reason)
            sb.Append($"<p>Reason: {Html(reason)}</p>");

        if (!string.IsNullOrWhiteSpace(document.Footer.ThankYouMessage))
            sb.Append($"<p>{string.Join("<br/>", StoreReceiptText.Lines(document.Footer.ThankYouMessage).Select(Html))}</p>");

        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Both bodies call these label helpers, so the plain-text and HTML wording cannot drift apart.
    /// </summary>
    private static string NumberLabel(ReceiptDocument document) =>
        document.Kind == ReceiptKind.Refund ? "Refund #" : "Receipt #";

    /// <summary>
    /// "REFUND TOTAL" is 12 characters, which leaves 29 for the amount before TwoCol starts
    /// truncating the label.
    /// </summary>
    private static string TotalLabel(ReceiptDocument document) =>
        document.Kind == ReceiptKind.Refund ? "REFUND TOTAL" : "TOTAL";

    /// <summary>Space-padded two-column line, 42-char width: the left label is
    /// truncated with no ellipsis when left + right + gap > 42.</summary>
    private static string TwoCol(string left, string right)
    {
        // Truncation happens only when the two parts plus a one-space gap exceed 42; a
        // 44-character label with a 5-character amount gives 44+5+1=50, which triggers it.
        if (left.Length + right.Length + 1 > 42)
        {
            // leftMax leaves room for the amount and the gap but never drops below 1; in the
            // example it is 42-5-1=36, so the label keeps its first 36 characters, and an amount
            // over 40 characters leaves a one-character label with a line longer than 42.
            var leftMax = Math.Max(1, 42 - right.Length - 1);
            left = left.Length > leftMax ? left[..leftMax] : left;
        }
        // When the parts fit, padding fills the line to exactly 42: "Subtotal" (8) with a
        // 6-character amount gets 28 spaces, and the floor of 1 always keeps one space between the
        // columns.
        var space = Math.Max(1, 42 - left.Length - right.Length);
        return left + new string(' ', space) + right;
    }

    /// <summary>Escape every free-text value at this boundary (never trust a
    /// value to be HTML-safe). Numeric values (IDs, money, dates) go through
    /// this too — escaping is a no-op on safe input.</summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text);
}

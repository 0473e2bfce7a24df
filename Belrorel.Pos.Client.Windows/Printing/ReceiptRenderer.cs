/*
 * Builds a ReceiptDocument from a stored sale or refund and its merchant, location, terminal and
 * employee context. Render and RenderRefund each fill in a header, line items, totals and payment
 * lines in that order, then assemble them into one document. Both share BuildCityLine for the
 * address line and LabelFor for tender names. Optional dictionaries, keyed by line or payment id,
 * add notes for price changes, gift cards, manager-entered card results and stored-value tenders.
 * The class keeps no state between calls.
 */
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

using LineExtrasById = System.Collections.Generic.IReadOnlyDictionary<Belrorel.Pos.Primitives.Ids.TransactionLineItemId, Belrorel.Pos.Client.Windows.Sales.SaleLineExtra>;
using ManualEntriesByPayment = System.Collections.Generic.IReadOnlyDictionary<Belrorel.Pos.Primitives.Ids.TransactionPaymentId, Belrorel.Pos.Primitives.Ids.EmployeeId>;
using StoredValuePayments = System.Collections.Generic.IReadOnlyDictionary<string, Belrorel.Pos.Client.Windows.Sales.StoredValuePayment>;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// Turns a stored transaction + its merchant/location/terminal/employee context into a
/// <see cref="ReceiptDocument"/> — the single input both the preview dialog and every
/// printer translator accept.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>
    /// The note a card payment line carries when a manager recorded the card result.
    /// </summary>
    public const string ManualEntryNote = "Card result entered by manager";

    /// <param name="lines">
    /// Per-line merchandising extras by id. Without them a price-overridden line makes the
    /// receipt not add up.
    /// </param>
    public static ReceiptDocument Render(
        Belrorel.Pos.Domain.Sales.Transaction transaction,
        Merchant merchant,
        Location location,
        Terminal terminal,
        Employee employee,
        ReceiptTemplate template = ReceiptTemplate.Standard,
        bool isReprint = false,
        StoreReceiptText? storeText = null,
        ManualEntriesByPayment? manualEntries = null,
        LineExtrasById? lines = null,
        StoredValuePayments? storedValue = null,
        bool fullGiftCardCodes = false,
        IReadOnlyDictionary<TransactionLineItemId, long>? giftCardBalances = null)
    {
        // A null storeText becomes Empty, so the later reads of ReceiptHeader, TaxNumber and
        // FooterOrDefault need no null checks.
        storeText ??= StoreReceiptText.Empty;

        // The receipt number goes through ReceiptNumbers.Format, and the customer name is null
        // when the sale has no customer.
        var header = new ReceiptHeader
        {
            MerchantName = merchant.Name,
            LocationName = location.Name,
            AddressLine1 = location.AddressLine1,
            AddressLine2 = location.AddressLine2,
            CityRegionPostal = BuildCityLine(location.City, location.Region, location.PostalCode),
            Phone = location.Phone,
            ReceiptNumber = ReceiptNumbers.Format(transaction.ReceiptNumber),
            ClientRecordedAt = transaction.ClientRecordedAt,
            CashierName = employee.DisplayName,
            TerminalName = terminal.Name,
            CustomerName = transaction.Customer?.DisplayName,
            HeaderText = storeText.ReceiptHeader,
            TaxNumber = storeText.TaxNumber
        };

        // Lines print in Position order, not collection order. Each line looks up its extras by
        // line id; a null dictionary or a missing entry leaves extra null, and the line prints
        // with only its own data.
        var items = transaction.LineItems.OrderBy(l => l.Position).Select(l =>
        {
            SaleLineExtra? extra = lines is not null && lines.TryGetValue(l.Id, out var found) ? found : null;

            // A gift-card line shows the masked card code in place of the product name. Every
            // other line keeps its name snapshot.
            var lineItem = new ReceiptLineItem
            {
                Name = extra?.IsGiftCard == true
                    ? $"Gift card {GiftCardCodes.Mask(extra.GiftCardCode)}"
                    : l.ProductNameSnapshot,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                LineTotal = l.LineSubtotal,
                // Only a real discount becomes a negative line. A zero is a line that was never
                // discounted, and a printed "$0.00" row against it misreads as a markdown taken.
                Discount = l.LineDiscountTotal.MinorUnits > 0 ? l.LineDiscountTotal : null,
                Note = l.Note
            };

            // A price-overridden line notes its original price; a gift-card line notes its full
            // code when asked for and the balance left on it.
            if (extra is not null && !extra.IsGiftCard && extra.OriginalUnitPriceMinor is long original)
                lineItem = lineItem with { Note = $"Price changed from {Money.Usd(original)}" };
            else if (extra is not null && extra.IsGiftCard)
                lineItem = lineItem with { Note = GiftCardNote(extra, fullGiftCardCodes,
                                         giftCardBalances is not null
                                         && giftCardBalances.TryGetValue(l.Id, out long bal) ? bal : null)
                            ?? l.Note };

            // Note still holds the line's own note unless replaced above. A price-changed line
            // loses it, while a gift-card line keeps it whenever GiftCardNote returns null.
            return lineItem;
        }).ToArray();

        // Each tax label shows its rate converted from basis points: 825 / 100m prints as "8.25%",
        // 750 as "7.5%" and 500 as "5%", because the 0.## format drops trailing zeros.
        var totals = new ReceiptTotals
        {
            Subtotal = transaction.Subtotal,
            DiscountTotal = transaction.DiscountTotal,
            TaxTotal = transaction.TaxTotal,
            TaxLines = transaction.CartTaxes
                .Select(t => new ReceiptTaxLine(
                    $"{t.TaxNameSnapshot} {t.RateBasisPointsSnapshot / 100m:0.##}%",
                    t.TaxAmount))
                .ToArray(),
            TipTotal = transaction.TipTotal,
            Total = transaction.Total
        };

        // Payments keep the transaction's order. Change prints only on a cash payment whose change
        // is above zero, so a card line never shows a change row.
        var payments = transaction.Payments.Select(p =>
        {
            // Brand and last-4 snapshots are copied for every tender; for non-card payments they
            // carry whatever the payment stored.
            var paymentLine = new ReceiptPaymentLine
            {
                TenderLabel = LabelFor(p.TenderType),
                Amount = p.Amount,
                ChangeGiven = p.TenderType == TenderType.Cash && p.ChangeGiven.MinorUnits > 0
                    ? p.ChangeGiven
                    : null,
                CardBrand = p.CardBrandSnapshot,
                CardLast4 = p.CardLast4Snapshot,
            };

            // A card result a manager entered is marked on the card line; a stored-value tender
            // carries its own note.
            paymentLine = paymentLine with { Note = p.TenderType == TenderType.Card && manualEntries is not null
                        && manualEntries.ContainsKey(p.Id)
                ? ManualEntryNote
                : storedValue is not null && storedValue.TryGetValue(p.Id.ToString(), out var sv)
                    ? sv.ReceiptNote()
                    : null };

            // A manager-entered card result takes precedence over a stored-value note. The
            // stored-value dictionary is keyed by the payment id's string form, so a caller must
            // build its keys with the same ToString.
            return paymentLine;
        }).ToArray();

        // Kind is left at its default here, while the refund receipt sets Refund. The training
        // flag comes from the transaction itself.
        return new ReceiptDocument
        {
            Header = header,
            LineItems = items,
            Totals = totals,
            Payments = payments,
            Footer = new ReceiptFooter { ThankYouMessage = storeText.FooterOrDefault },
            Template = template,
            IsReprint = isReprint,
            IsTraining = transaction.IsTrainingMode
        };
    }

    /// <summary>
    /// The note for a gift-card line: the full card number when asked for, and the balance
    /// left on the card; null when neither applies.
    /// </summary>
    private static string? GiftCardNote(SaleLineExtra extra, bool fullCode, long? balanceMinor)
    {
        // A capacity of two matches the two possible parts.
        var parts = new List<string>(2);
        // The full code prints only when the caller asked for it and the line has a code, grouped
        // by GiftCardCodes.Group.
        if (fullCode && extra.GiftCardCode is not null)
            parts.Add($"Card number {GiftCardCodes.Group(extra.GiftCardCode)}");
        if (balanceMinor is long left)
            parts.Add($"New balance {Money.Usd(left)}");

        // Both parts print on separate lines. With neither part the method returns null, so the
        // caller keeps the line's own note.
        return parts.Count == 0 ? null : string.Join(Environment.NewLine, parts);
    }

    /// <param name="reasonCode">
    /// The picklist code the reason was recorded under, or null for a refund that predates it.
    /// </param>
    /// <param name="isTraining">
    /// Whether this refund was rung inside a training session; the receipt has to say so.
    /// </param>
    /// <param name="storedValue">
    /// Where each stored-money tender on the refund went, keyed by the refund payment's own
    /// id: a return onto a gift card or onto store credit prints on the customer's copy.
    /// </param>
    public static ReceiptDocument RenderRefund(
        Refund refund,
        long? originalReceiptNumber,
        Merchant merchant,
        Location location,
        Terminal terminal,
        Employee employee,
        string? customerName = null,
        bool isReprint = false,
        StoreReceiptText? storeText = null,
        string? reasonCode = null,
        bool isTraining = false,
        StoredValuePayments? storedValue = null)
    {
        // As in Render, a missing store text falls back to Empty.
        storeText ??= StoreReceiptText.Empty;

        // This matches the sale header, except the number is the refund's own number and the
        // customer name is whatever the caller passed in.
        var header = new ReceiptHeader
        {
            MerchantName = merchant.Name,
            LocationName = location.Name,
            AddressLine1 = location.AddressLine1,
            AddressLine2 = location.AddressLine2,
            CityRegionPostal = BuildCityLine(location.City, location.Region, location.PostalCode),
            Phone = location.Phone,
            ReceiptNumber = ReceiptNumbers.Format(refund.RefundNumber),
            ClientRecordedAt = refund.ClientRecordedAt,
            CashierName = employee.DisplayName,
            TerminalName = terminal.Name,
            CustomerName = customerName,
            HeaderText = storeText.ReceiptHeader,
            TaxNumber = storeText.TaxNumber
        };

        // The refund total's currency is reused so the zero discount and tip totals below share
        // it.
        var currency = refund.Total.Currency;

        // Refund lines keep collection order with no Position sort. They carry no discount, and
        // the per-line reason takes the note slot.
        var items = refund.LineItems.Select(l => new ReceiptLineItem
        {
            Name = l.ProductNameSnapshot,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPrice,
            LineTotal = l.LineSubtotal,
            Note = l.Reason
        }).ToArray();

        // Cash refunds go last, after every other tender.
        var payments = refund.Payments
            .OrderBy(p => p.TenderType == TenderType.Cash ? 1 : 0)
            .Select(p => new ReceiptPaymentLine
            {
                TenderLabel = LabelFor(p.TenderType),
                Amount = p.Amount,
                Note = storedValue is not null && storedValue.TryGetValue(p.Id.ToString(), out var sv)
                    ? sv.Kind == "GiftCard" ? $"Card {GiftCardCodes.Mask(sv.Last4)}"
                                            : "Store credit"
                    : null,
            })
            .ToArray();

        // OrderBy is stable, so payments keep their relative order within the cash and non-cash
        // groups. A stored-value note reads "Card" plus the masked last 4 only when Kind is
        // exactly "GiftCard"; any other kind prints "Store credit". OriginalReceiptNumber is null
        // when no original number is given. Template is not set here.
        return new ReceiptDocument
        {
            Kind = ReceiptKind.Refund,
            Header = header,
            OriginalReceiptNumber = originalReceiptNumber is long n ? ReceiptNumbers.Format(n) : null,
            LineItems = items,
            Totals = new ReceiptTotals
            {
                Subtotal = refund.Subtotal,
                // `Refund` carries no discount or tip of its own — zero, not absent.
                DiscountTotal = Money.Zero(currency),
                TaxTotal = refund.TaxTotal,
                TipTotal = Money.Zero(currency),
                Total = refund.Total
            },
            Payments = payments,
            Reason = RefundReasons.Describe(reasonCode, refund.Reason),
            Footer = new ReceiptFooter { ThankYouMessage = storeText.FooterOrDefault },
            IsReprint = isReprint,
            IsTraining = isTraining
        };
    }

    /// <summary>
    /// "City, Region PostalCode", skipping any part that is blank; null when all are blank.
    /// </summary>
    internal static string? BuildCityLine(string? city, string? region, string? postal)
    {
        // Region and postal code are trimmed and joined with a space, and blank ones are dropped.
        // For example, "TX" and " 78701" give "TX 78701".
        var regionPostal = string.Join(" ", new[] { region, postal }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim()));

        // The trimmed city and the region-postal part are joined with a comma. "Austin", "TX",
        // "78701" gives "Austin, TX 78701", while a blank city with only "78701" gives "78701".
        var parts = new[] { city?.Trim(), regionPostal }
            .Where(p => !string.IsNullOrWhiteSpace(p));

        var line = string.Join(", ", parts);
        // When every part is blank, the join yields an empty string, which becomes null.
        return line.Length == 0 ? null : line;
    }

    /// <summary>
    /// Tender types not listed here print their enum name.
    /// </summary>
    private static string LabelFor(TenderType tender) => tender switch
    {
        TenderType.Cash => "Cash",
        TenderType.Card => "Card",
        TenderType.GiftCard => "Gift Card",
        TenderType.StoreCredit => "Store Credit",
        TenderType.Exchange => "Exchange Credit",
        TenderType.Check => "Check",
        _ => tender.ToString()
    };
}

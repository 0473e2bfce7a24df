/*
 * Turns one shift's transactions, refunds and cash events into a Z-report without touching
 * storage. Build keeps only completed, non-training sales and takes their net tender amounts. It
 * sums cash events by type and derives the expected drawer cash, plus the variance when a count is
 * given. The same net sale payments feed both the cash figure and the per-tender lines, so the two
 * always agree.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Application.Sales;

namespace Belrorel.Pos.Application.Shifts;

/// <summary>
/// Builds the Z-report from a shift and everything that happened in it. Pure logic — no persistence — so
/// that the numbers can be tested directly. NOT FACTS: the expected cash is computed from the float, the
/// events and the refunds, but never assumed to match the drawer.
/// </summary>
public static class ZReportCalculator
{
    public static ZReport Build(
        Shift shift,
        IReadOnlyCollection<Transaction> transactions,
        IReadOnlyCollection<Refund> refunds,
        IReadOnlyCollection<CashEvent> cashEvents,
        Money? countedClosing = null)
    {
        // Every total below is seeded with zero in this currency, so a shift with no activity
        // reports zeros rather than failing on an empty sequence.
        Currency currency = shift.OpeningFloat.Currency;
        var zero = Money.Zero(currency);

        // The list is materialised because the cash, tender and sales summaries all read it again.
        var realSales = transactions.Where(t => t.Status == TransactionStatus.Completed && !t.IsTrainingMode).ToList();

        // Cash in the drawer from sales — the cash actually tendered on those receipts, change excluded.
        var salePayments = realSales.SelectMany(TenderAmounts.NetPayments).ToList();
        Money cashSales = salePayments.Where(p => p.Payment.TenderType == TenderType.Cash).Aggregate(zero, (sum, p) => sum + p.Net);
        // Every refund passed in is counted, with no status filter; only its cash payments come
        // out of the drawer.
        Money cashRefunds = refunds.SelectMany(r => r.Payments).Where(p => p.TenderType == TenderType.Cash).Aggregate(zero, (sum, p) => sum + p.Amount);

        Money payIns = SumEvents(cashEvents, CashEventType.PayIn, currency);
        Money payOuts = SumEvents(cashEvents, CashEventType.PayOut, currency);
        Money drops = SumEvents(cashEvents, CashEventType.Drop, currency);

        // No-sale events are only counted; their amounts play no part in the drawer total.
        int noSales = cashEvents.Count(e => e.EventType == CashEventType.NoSale);

        // Example: float 200.00, cash sales 500.00, cash refunds 30.00, pay-ins 20.00, pay-outs
        // 15.00 and drops 300.00 give an expected 375.00.
        Money expected = shift.OpeningFloat + cashSales - cashRefunds + payIns - payOuts - drops;
        // Counted minus expected, so 370.00 counted against 375.00 gives -5.00, a shortfall; with
        // no count the variance stays null rather than zero.
        Money? variance = countedClosing is null ? null : countedClosing.Value - expected;

        return new ZReport
        {
            ShiftId = shift.Id,
            OpenedByEmployeeId = shift.OpenedByEmployeeId,
            ClosedByEmployeeId = shift.ClosedByEmployeeId,
            OpenedAt = shift.OpenedAt,
            ClosedAt = shift.ClosedAt,

            Cash = new ZReportCashSummary
            {
                OpeningFloat = shift.OpeningFloat,
                CashSales = cashSales,
                CashRefunds = cashRefunds,
                PayInsTotal = payIns,
                PayOutsTotal = payOuts,
                DropsTotal = drops,
                ExpectedClosing = expected,
                CountedClosing = countedClosing,
                Variance = variance,
            },

            Sales = new ZReportSalesSummary
            {
                Count = realSales.Count,
                Subtotal = realSales.Aggregate(zero, (s, t) => s + t.Subtotal),
                TaxTotal = realSales.Aggregate(zero, (s, t) => s + t.TaxTotal),
                TipTotal = realSales.Aggregate(zero, (s, t) => s + t.TipTotal),
                GrandTotal = realSales.Aggregate(zero, (s, t) => s + t.Total),
            },

            Refunds = new ZReportRefundSummary
            {
                Count = refunds.Count,
                Subtotal = refunds.Aggregate(zero, (s, r) => s + r.Subtotal),
                TaxTotal = refunds.Aggregate(zero, (s, r) => s + r.TaxTotal),
                GrandTotal = refunds.Aggregate(zero, (s, r) => s + r.Total),
            },

            Tenders = BuildTenderLines(salePayments, refunds, currency),
            NoSaleCount = noSales,
        };
    }

    /// <summary>
    /// Sums the stored amounts of one event type; a type with no events yields zero.
    /// </summary>
    private static Money SumEvents(IEnumerable<CashEvent> events, CashEventType type, Currency currency)
        => events.Where(e => e.EventType == type).Aggregate(Money.Zero(currency), (sum, e) => sum + e.Amount);

    private static IReadOnlyList<ZReportTenderLine> BuildTenderLines(
        IEnumerable<(TransactionPayment Payment, Money Net)> salePayments,
        IEnumerable<Refund> refunds,
        Currency currency)
    {
        var zero = Money.Zero(currency);
        var salesByTender = salePayments.GroupBy(p => p.Payment.TenderType).ToDictionary(g => g.Key, g => g.Aggregate(zero, (s, p) => s + p.Net));
        var refundsByTender = refunds.SelectMany(r => r.Payments)
                                     .GroupBy(p => p.TenderType)
                                     .ToDictionary(g => g.Key, g => g.Aggregate(zero, (s, p) => s + p.Amount));

        // A tender used only for refunds still gets a line with a zero sales total; lines are
        // sorted by the tender's enum value so the report order is stable.
        return salesByTender.Keys.Union(refundsByTender.Keys)
            .Select(t =>
            {
                Money sold = salesByTender.GetValueOrDefault(t, zero);
                Money returned = refundsByTender.GetValueOrDefault(t, zero);
                return new ZReportTenderLine { Tender = t, SalesTotal = sold, RefundsTotal = returned, Net = sold - returned };
            })
            .OrderBy(t => (int)t.Tender)
            .ToList();
    }
}

/*
 * Drives RefundBuilder over a sale line built by Till. The line has three units, 1000 net and 10
 * tax. Unit refunds must add up exactly to that line, and the builder refuses quantities beyond
 * what is left or lines from another sale. The tests then feed sales, one refund and cash events
 * into ZReportCalculator to check cash totals, counts, tender breakdowns and drawer variance.
 */
using Belrorel.Pos.Application.Refunds;
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Tests.Libraries;

// Refund caps and pro-rating, and the Z report.
public class RefundAndZReportTests
{
    [Fact]
    public void Partial_refunds_pro_rate_net_and_tax_and_add_up_to_the_original_line()
    {
        var (sale, line) = Till.SoldLine();
        var first = new RefundBuilder(sale);
        var r1 = first.AddLine(line, 1, restock: true, reason: "damaged");
        var r2 = first.AddLine(line, 1);
        // Splitting 1000 net and 10 tax over three units cannot come out even: the first unit gets
        // 333 and 3.
        Assert.Equal((Money.Usd(333), Money.Usd(3)), (r1.LineSubtotal, r1.LineTaxTotal));
        // The second unit gets 334 and 4, so two units total 667 net and 7 tax.
        Assert.Equal((Money.Usd(334), Money.Usd(4)), (r2.LineSubtotal, r2.LineTaxTotal));

        var refund = first.Build(Till.RefundContext());
        Assert.Equal(RefundType.Receipted, refund.RefundType);
        Assert.Equal(sale.Id, refund.OriginalTransactionId);
        // A single restocked line is enough to mark the whole refund as restocking.
        Assert.True(refund.RestockItems);
        // 333 + 3 + 334 + 4 = 674.
        Assert.Equal(Money.Usd(674), refund.Total);

        // A later refund knows two units are gone and takes exactly what is left of net and tax.
        var last = new RefundBuilder(sale, new Dictionary<TransactionLineItemId, int> { [line] = 2 });
        Assert.Equal(1, last.RemainingQuantity(line));
        var r3 = last.AddLine(line, 1);
        // The last unit takes the remaining 333 net and 3 tax, so all three refunds total exactly
        // the line's 1000 and 10.
        Assert.Equal(Money.Usd(1000), r1.LineSubtotal + r2.LineSubtotal + r3.LineSubtotal);
        Assert.Equal(Money.Usd(10), r1.LineTaxTotal + r2.LineTaxTotal + r3.LineTaxTotal);
    }

    [Fact]
    public void Refunding_more_than_is_left_or_a_foreign_line_throws_and_adds_nothing()
    {
        var (sale, line) = Till.SoldLine();
        var refund = new RefundBuilder(sale, new Dictionary<TransactionLineItemId, int> { [line] = 2 });
        // Only one unit is left, so asking for two throws.
        Assert.Throws<InvalidOperationException>(() => refund.AddLine(line, 2));
        Assert.Throws<InvalidOperationException>(() => refund.AddLine(TransactionLineItemId.New(), 1));
        // Both failed calls leave the builder unchanged.
        Assert.True(refund.IsEmpty);
        // A refund with no lines cannot be built.
        Assert.Throws<InvalidOperationException>(() => refund.Build(Till.RefundContext()));
    }

    [Fact]
    public void Z_report_counts_real_cash_net_of_change_and_reconciles_the_drawer()
    {
        var shift = new Shift
        {
            Id = ShiftId.New(), MerchantId = MerchantId.New(), LocationId = LocationId.New(), TerminalId = TerminalId.New(),
            OpenedByEmployeeId = EmployeeId.New(), OpeningFloat = Money.Usd(20000), OpenedAt = Till.Now,
        };
        // The training sale and the voided sale are excluded, leaving three sales that count.
        Transaction[] sales =
        [
            Sale(1000, TenderType.Cash, paid: 2000, change: 1000),  // tendered whole: 1000 stays
            Sale(400, TenderType.Cash, paid: 400, change: 100),     // already net of change: 400 stays
            Sale(500, TenderType.Card, paid: 500),
            Sale(999, TenderType.Cash, paid: 999, training: true),
            Sale(700, TenderType.Cash, paid: 700, status: TransactionStatus.Voided),
        ];
        var (sold, line) = Till.SoldLine();
        var builder = new RefundBuilder(sold);
        builder.AddLine(line, 1);
        // One unit of the sold line refunds 333 net + 3 tax = 336, paid back below in cash.
        var refund = builder.Build(Till.RefundContext());
        refund.Payments.Add(new RefundPayment
        {
            Id = RefundPaymentId.New(), RefundId = refund.Id, TenderType = TenderType.Cash, Amount = refund.Total,
            Status = "completed", IdempotencyKey = IdempotencyKey.New(), RecordedAt = Till.Now,
        });
        CashEvent[] events =
        [
            Event(shift, CashEventType.OpeningFloat, 20000), Event(shift, CashEventType.PayIn, 2000),
            Event(shift, CashEventType.PayOut, 1500), Event(shift, CashEventType.Drop, 10000), Event(shift, CashEventType.NoSale, 0),
        ];

        // The drawer is counted at 11500.
        var z = ZReportCalculator.Build(shift, sales, [refund], events, countedClosing: Money.Usd(11500));

        // 20000 + 1400 cash sales - 336 cash refund + 2000 - 1500 - 10000.
        Assert.Equal(Money.Usd(1400), z.Cash.CashSales);
        // The OpeningFloat event is not added again on top of the shift's opening float, and the
        // zero-amount NoSale event changes nothing.
        Assert.Equal(Money.Usd(11564), z.Cash.ExpectedClosing);
        // Counted 11500 minus expected 11564 gives -64, meaning the drawer is short.
        Assert.Equal(Money.Usd(-64), z.Cash.Variance);
        // 1000 + 400 + 500 = 1900 across the three sales that count.
        Assert.Equal((3, Money.Usd(1900)), (z.Sales.Count, z.Sales.GrandTotal));
        Assert.Equal((1, Money.Usd(336)), (z.Refunds.Count, z.Refunds.GrandTotal));
        Assert.Equal(1, z.NoSaleCount);
        // Net is each tender's sales minus its refunds: cash 1400 − 336 = 1064, card 500 − 0. The
        // expected order is cash, then card.
        Assert.Equal(
            new[] { (TenderType.Cash, Money.Usd(1400), Money.Usd(336), Money.Usd(1064)), (TenderType.Card, Money.Usd(500), Money.Usd(0), Money.Usd(500)) },
            z.Tenders.Select(t => (t.Tender, t.SalesTotal, t.RefundsTotal, t.Net)));
        // Without a counted closing amount there is no variance.
        Assert.Null(ZReportCalculator.Build(shift, sales, [], []).Cash.Variance);
    }

    /// <summary>
    /// Each sale carries one payment, with the change given recorded separately from the amount
    /// paid.
    /// </summary>
    private static Transaction Sale(long total, TenderType tender, long paid, long change = 0,
        bool training = false, TransactionStatus status = TransactionStatus.Completed)
    {
        var sale = new Transaction
        {
            Id = TransactionId.New(), MerchantId = MerchantId.New(), LocationId = LocationId.New(), TerminalId = TerminalId.New(),
            EmployeeId = EmployeeId.New(), ReceiptNumber = 1, Status = status, IsTrainingMode = training,
            Subtotal = Money.Usd(total), DiscountTotal = Money.Usd(0), TaxTotal = Money.Usd(0), TipTotal = Money.Usd(0),
            Total = Money.Usd(total), ClientRecordedAt = Till.Now, IdempotencyKey = IdempotencyKey.New(),
        };
        sale.Payments.Add(new TransactionPayment
        {
            Id = TransactionPaymentId.New(), TransactionId = sale.Id, TenderType = tender, Amount = Money.Usd(paid),
            ChangeGiven = Money.Usd(change), Status = "completed", IdempotencyKey = IdempotencyKey.New(), RecordedAt = Till.Now,
        });
        return sale;
    }

    /// <summary>
    /// Every cash event is attributed to the employee who opened the shift.
    /// </summary>
    private static CashEvent Event(Shift shift, CashEventType type, long amount) => new()
    {
        Id = CashEventId.New(), ShiftId = shift.Id, EventType = type, Amount = Money.Usd(amount),
        EmployeeId = shift.OpenedByEmployeeId, RecordedAt = Till.Now,
    };
}

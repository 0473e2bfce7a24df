/*
 * Tests check how sales are priced. They cover a line discount followed by an order discount
 * shared across lines, tax computed on the discounted amounts, compound tax rates with pooled
 * rounding, and refusal of money in another currency. Till supplies products, variants and
 * completion contexts stamped with one fixed instant. Its SoldLine builds a finished one-line sale
 * for other tests.
 */
using Belrorel.Pos.Application.Refunds;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Tests.Libraries;

// Sale pricing with line and order discounts, tax calculation and allocation.
public class SaleTests
{
    [Fact]
    public void Sale_takes_line_then_shared_order_discounts_before_tax_and_leaves_gift_cards_alone()
    {
        var vat = new TaxRule(TaxRateId.New(), "VAT", 800, IsCompound: false);
        var standard = TaxClassId.New();
        // The VAT rule is listed under a single tax class, and that same class is passed as the
        // table's second argument. The rate 800 means 8% here.
        var rates = new TaxRateTable(new Dictionary<TaxClassId, IReadOnlyList<TaxRule>> { [standard] = [vat] }, standard);
        var sale = new SaleBuilder(rates, Currency.Usd);
        var a = sale.AddLine(Till.Product("A", 1000), Till.Variant(), 2);
        // B's variant carries a 3000 price override against the product's 2500 base price.
        var b = sale.AddLine(Till.Product("B", 2500), Till.Variant(Money.Usd(3000)), 1);
        sale.AddGiftCardLine("GC-1", Money.Usd(2500));
        Assert.True(sale.SetLineDiscount(a.Id, SaleDiscount.Percent(1000, "damaged")));
        sale.SetOrderDiscount(SaleDiscount.Amount(Money.Usd(600)));

        // The variant's price wins; 200 off A, then 600 shared 1800:3000 over A and B (not the card);
        // 8% on what is left of A and B (1575 + 2625).
        Assert.Equal(Money.Usd(3000), b.UnitPrice);
        // The subtotal counts A (2 × 1000), B (3000) and the 2500 gift card, before any discount.
        Assert.Equal(Money.Usd(7500), sale.Subtotal);
        Assert.Equal(Money.Usd(800), sale.DiscountTotal);
        Assert.Equal(Money.Usd(336), sale.TaxTotal);
        Assert.Equal(Money.Usd(7036), sale.Total);
        // A's pair is its total discount, 200 + 225 = 425, and its tax, 8% of 1575 = 126.
        Assert.Equal((Money.Usd(425), Money.Usd(126)), sale.LineAmounts(a.Id));

        var txn = sale.Build(Till.SaleContext(tip: Money.Usd(100)));
        // The 100 tip is added on top of the built total, 7036 + 100, and is not taxed.
        Assert.Equal(Money.Usd(7136), txn.Total);
        var lineA = txn.LineItems.Single(l => l.Id == a.Id);
        Assert.Equal(Money.Usd(200), Assert.Single(lineA.Discounts).AmountApplied);
        // A's line total is 2000 − 425 + 126 = 1701.
        Assert.Equal(Money.Usd(1701), lineA.LineTotal);
        Assert.Equal(Money.Usd(600), Assert.Single(txn.CartDiscounts).AmountApplied);
        Assert.Equal(Money.Usd(336), Assert.Single(txn.CartTaxes).TaxAmount);
        Assert.Empty(txn.LineItems.Single(l => l.ProductId == GiftCardLines.ProductId).Taxes);
    }

    [Fact]
    public void Compound_rate_taxes_the_earlier_rate_and_pooled_rounding_goes_to_the_largest_remainder()
    {
        var gst = new TaxRule(TaxRateId.New(), "GST", 500, IsCompound: false);
        var qst = new TaxRule(TaxRateId.New(), "QST", 1000, IsCompound: true);
        // The first line carries both rules and the second carries GST only. Tax is computed per
        // rule across all lines, then split back over the lines.
        var tax = TaxCalculation.Compute(
            [(Money.Usd(1000), [gst, qst]), (Money.Usd(2350), [gst])], Currency.Usd);

        // GST: 5% of 3350 = 167.5 -> 168, split 50.15 / 117.85 -> 50 / 118.
        // QST: 10% of 1000 + 50 GST = 105, on the first line only.
        Assert.Equal(new[] { (gst, Money.Usd(168)), (qst, Money.Usd(105)) }, tax.Totals);
        Assert.Equal(new[] { Money.Usd(50), Money.Usd(105) }, tax.Lines[0].Select(s => s.Amount));
        Assert.Equal(new[] { Money.Usd(118) }, tax.Lines[1].Select(s => s.Amount));
        // The total is the sum of the per-rule totals: 168 + 105 = 273.
        Assert.Equal(Money.Usd(273), tax.Total);
    }

    [Fact]
    public void Sale_refuses_money_in_another_currency_and_keeps_what_it_had()
    {
        var eur = Currency.FromIso("EUR");
        var sale = new SaleBuilder(NoTaxRates.Instance, Currency.Usd);
        sale.AddLine(Till.Product("A", 500), Till.Variant(), 1);
        // A 10% order discount on 500 leaves 450, the total checked at the end.
        sale.SetOrderDiscount(SaleDiscount.Percent(1000));

        Assert.Throws<InvalidOperationException>(() => sale.AddLine(Till.Product("E", 500, eur), Till.Variant(), 1));
        Assert.Throws<InvalidOperationException>(() => sale.SetOrderDiscount(SaleDiscount.Amount(Money.FromMinor(100, eur))));
        Assert.Throws<InvalidOperationException>(() => sale.Build(Till.SaleContext(tip: Money.FromMinor(100, eur))));
        // After all three rejected calls, the builder still holds its one line and its discounted
        // total.
        Assert.Single(sale.Lines);
        Assert.Equal(Money.Usd(450), sale.Total);
    }
}

/// <summary>Catalogue rows, sales and contexts the library tests share.</summary>
internal static class Till
{
    /// <summary>
    /// A fixed instant gives every created row and context the same timestamp.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A null price leaves PriceOverride empty, so the product's base price is used for the line.
    /// </summary>
    public static ProductVariant Variant(Money? price = null) =>
        new() { Id = ProductVariantId.New(), ProductId = ProductId.New(), Sku = "V", PriceOverride = price, CreatedAt = Now };

    /// <summary>
    /// The price is given in minor units. Currency defaults to USD unless another is passed, as the
    /// currency test does with EUR.
    /// </summary>
    public static Product Product(string sku, long price, Currency? currency = null) => new()
    {
        Id = ProductId.New(), MerchantId = MerchantId.New(), Name = sku, Sku = sku, CreatedAt = Now,
        BasePrice = Money.FromMinor(price, currency ?? Currency.Usd), Type = ProductType.Physical,
    };

    public static SaleCompletionContext SaleContext(Money? tip = null, bool training = false) => new()
    {
        MerchantId = MerchantId.New(), LocationId = LocationId.New(), TerminalId = TerminalId.New(),
        EmployeeId = EmployeeId.New(), ReceiptNumber = 1, ClientRecordedAt = Now,
        IdempotencyKey = IdempotencyKey.New(), Tip = tip, IsTrainingMode = training,
    };

    public static RefundCompletionContext RefundContext() => new()
    {
        TerminalId = TerminalId.New(), EmployeeId = EmployeeId.New(), RefundNumber = 1,
        ClientRecordedAt = Now, IdempotencyKey = IdempotencyKey.New(),
    };

    /// <summary>3 × 4.00 less 2.00 = 10.00 net, with 1% tax = 0.10.</summary>
    public static (Transaction Sale, TransactionLineItemId Line) SoldLine()
    {
        // The flat calculator is given 0.01, the 1% in the summary: 3 × 400 − 200 = 1000, and 1%
        // of 1000 = 10.
        var sale = new SaleBuilder(new FlatRateTaxCalculator(0.01m), Currency.Usd);
        var line = sale.AddLine(Product("A", 400), Variant(), 3);
        sale.SetLineDiscount(line.Id, SaleDiscount.Amount(Money.Usd(200)));
        return (sale.Build(SaleContext()), line.Id);
    }
}

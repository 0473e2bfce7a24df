namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// The replay of one line: everything a <see cref="Belrorel.Pos.Application.Sales.SaleCartLine"/>
/// is built from, in stored-value form. Money, ids and the applied discount round-trip through
/// their stored values.
/// </summary>
public sealed record PricedLine(
    string ProductId,
    string VariantId,
    string Name,
    string Sku,
    string? TaxClassId,
    int Quantity,
    long UnitPriceMinor,
    ParkedDiscount? Discount,
    ParkedPriceOverride? PriceOverride = null,
    bool OpenPrice = false,
    string? GiftCardCode = null,
    ParkedRename? Rename = null);

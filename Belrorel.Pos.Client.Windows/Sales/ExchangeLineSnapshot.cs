namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// One chosen return or replacement line, detached from the original sale.
/// </summary>
public sealed record ExchangeLineSnapshot(
    string Id,
    string OriginalLineItemId,
    string ProductId,
    string VariantId,
    string ProductNameSnapshot,
    string VariantSkuSnapshot,
    int Quantity,
    long UnitPriceMinor,
    long LineSubtotalMinor,
    long LineTaxTotalMinor,
    long LineTotalMinor,
    bool Restocked,
    string Reason);

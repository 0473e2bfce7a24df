/*
 * Defines the immutable JSON shape of one sale line, plus two nested records for an approved price
 * override and an approved rename. Any object initializer must set every required member. The four
 * trailing optional members are dropped from the output when they are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// Wire shape for a single transaction line item row.
/// </summary>
public sealed record TransactionLineItemDto
{
    public required string Id { get; init; }
    public required string ProductId { get; init; }
    public required string VariantId { get; init; }
    public required int Position { get; init; }
    public required string ProductNameSnapshot { get; init; }
    public required string VariantSkuSnapshot { get; init; }
    /// <summary>
    /// Unlike the trailing optional members, this and Note have no ignore condition, so a null
    /// value is written out as JSON null.
    /// </summary>
    public string? TaxClassIdSnapshot { get; init; }
    public required int Quantity { get; init; }
    public required long UnitPrice { get; init; }
    public required long LineSubtotal { get; init; }
    public required long LineDiscountTotal { get; init; }
    public required long LineTaxTotal { get; init; }
    public required long LineTotal { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Discounts and Taxes are not required, so an initializer may leave them out. They have no
    /// ignore condition and are written whatever their value.
    /// </summary>
    public IReadOnlyList<DiscountDto> Discounts { get; init; }
    public IReadOnlyList<TaxAmountDto> Taxes { get; init; }
    /// <summary>
    /// When this is null the property is left out on write, and reading JSON that lacks it leaves
    /// the value null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LineType { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GiftCardCode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PriceOverrideDto? PriceOverride { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LineRenameDto? Rename { get; init; }
}

public sealed record LineRenameDto
{
    /// <summary>
    /// Required, so every rename keeps the name the line had before it was renamed.
    /// </summary>
    public required string OriginalName { get; init; }
    public string? ApprovedByEmployeeId { get; init; }
}

public sealed record PriceOverrideDto
{
    /// <summary>
    /// Required, so the earlier unit price is kept next to the line's own UnitPrice.
    /// </summary>
    public required long OriginalUnitPrice { get; init; }
    public string? Reason { get; init; }
    public string? ApprovedByEmployeeId { get; init; }
}

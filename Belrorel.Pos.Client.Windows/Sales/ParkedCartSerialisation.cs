/*
 * Converts the in-service price overrides and discounts to string-keyed records and back, turns
 * whole parked carts into JSON and back, and sets up the EF table for parked sales. The From
 * methods run when a cart is parked and the To methods run when it is restored. A bad approver id,
 * unknown discount type, out-of-range value or malformed JSON becomes null instead of an
 * exception, so restoring keeps going with that part dropped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Domain.Common;

namespace Belrorel.Pos.Client.Windows.Sales;

// Serialisation records of the in-service Sales overrides/discounts. The DTOs
// keep System.Text.Json clear of the Ids.EmployeeId value types the overrides
// hold by storing them as strings.

/// <summary>In-service approved price override, serialised on the ParkedSale.</summary>
public sealed record ParkedPriceOverride(
    long OriginalUnitPriceMinor,
    string Reason,
    string? ApprovedByEmployeeId)
{
    /// <summary>
    /// A null override maps to null, and a missing approver stays null after ToString.
    /// </summary>
    public static ParkedPriceOverride? From(SalePriceOverride? o) => o is null
        ? null
        : new ParkedPriceOverride(
            o.OriginalUnitPrice.MinorUnits,
            o.Reason,
            o.ApprovedByEmployeeId?.ToString());

    /// <summary>
    /// The stored minor units are always read back as USD. An approver string that fails to parse
    /// becomes null, so the override is kept without its approver.
    /// </summary>
    public SalePriceOverride To() => new(
        Belrorel.Pos.Primitives.Money.Usd(OriginalUnitPriceMinor),
        Reason,
        ApprovedByEmployeeId is not null
            && Belrorel.Pos.Primitives.Ids.EmployeeId.TryParse(ApprovedByEmployeeId, out var e)
                ? e
                : null);
}

/// <summary>In-service sale discount, serialised on the ParkedSale.</summary>
public sealed record ParkedDiscount(
    string Type,
    int? PercentageBasisPoints,
    long? FixedAmountMinor,
    string Reason,
    string? ApprovedByEmployeeId);

/// <summary>Conversions between <see cref="SaleDiscount"/> and <see cref="ParkedDiscount"/>.</summary>
public static class ParkedDiscounts
{
    public static ParkedDiscount? From(SaleDiscount? d) => d is null
        ? null
        : new ParkedDiscount(
            d.Type.ToString(),
            d.PercentageBasisPoints,
            d.FixedAmount is { } fa ? fa.MinorUnits : null,
            d.Reason,
            d.ApprovedByEmployeeId?.ToString());

    // A percentage is 1..10000 basis points, a fixed amount is positive.
    public static SaleDiscount? To(ParkedDiscount? d)
    {
        // A null record, or a type name that does not parse into DiscountType, drops the discount
        // entirely.
        if (d is null
            || !Enum.TryParse<DiscountType>(d.Type, out var type))
        {
            return null;
        }

        // An unparsable approver id is dropped here, but the discount itself is still rebuilt.
        Belrorel.Pos.Primitives.Ids.EmployeeId? approvedBy = d.ApprovedByEmployeeId is not null
            && Belrorel.Pos.Primitives.Ids.EmployeeId.TryParse(d.ApprovedByEmployeeId, out var e)
            ? e
            : null;

        // Example: Percentage with 2500 basis points is rebuilt. Percentage with 0 or 10001 basis
        // points gives null. FixedAmount with a null amount counts as 0 and also gives null.
        return type switch
        {
            DiscountType.Percentage when d.PercentageBasisPoints is > 0 and <= 10_000
                => SaleDiscount.Percent(d.PercentageBasisPoints.Value, d.Reason, approvedBy),
            DiscountType.FixedAmount when (d.FixedAmountMinor ?? 0) > 0
                => SaleDiscount.Amount(
                    new Belrorel.Pos.Primitives.Money(d.FixedAmountMinor!.Value, Belrorel.Pos.Primitives.Currency.Usd),
                    d.Reason,
                    approvedBy),
            _ => null,
        };
    }
}

/// <summary>Helpers to serialise a <c>ParkedCart</c> for the park table.</summary>
public static class ParkedCartJson
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, so stored carts must
    /// keep that naming to load back.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new(JsonSerializerDefaults.Web);

    public static string Serialize(ParkedCart cart)
        => JsonSerializer.Serialize(cart, Options);

    public static ParkedCart? Deserialize(string json)
    {
        try
        {
            // A JSON literal null also yields null here.
            return JsonSerializer.Deserialize<ParkedCart>(json, Options);
        }
        catch (JsonException)
        {
            // Malformed or mistyped JSON yields null, so callers must treat a null cart as
            // unreadable.
            return null;
        }
    }
}

/// <summary>EF model configuration for <c>ParkedSale</c>.</summary>
public sealed class ParkedSaleConfiguration : IEntityTypeConfiguration<ParkedSale>
{
    public void Configure(EntityTypeBuilder<ParkedSale> builder)
    {
        builder.HasKey(p => p.Id);
        builder.Property(p => p.Label).HasMaxLength(100);
        // Queries that filter or sort parked sales by ParkedAt use this index.
        builder.HasIndex(p => p.ParkedAt);
    }
}

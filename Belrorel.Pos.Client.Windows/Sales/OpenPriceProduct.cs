/*
 * Stores which products take a typed price at the till, with one row per product keyed by its id
 * and optional minimum and maximum bounds in minor units. Allows checks a typed amount against
 * those bounds, and Describe puts the same bounds into words for the keypad.
 */
using System.ComponentModel.DataAnnotations;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Belrorel.Pos.Client.Windows.Sales
{
    /// <summary>
    /// Marks a product as "open price" – the cashier types the amount at the register – and holds the range the
    /// typed amount has to fall inside.
    /// </summary>
    public sealed class OpenPriceProduct
    {
        public required ProductId ProductId { get; init; }

        /// <summary>Smallest amount the keypad may produce, in minor units. Absent means zero.</summary>
        public long? MinMinor { get; set; }

        /// <summary>Biggest amount the keypad may produce, in minor units. Absent means no ceiling.</summary>
        public long? MaxMinor { get; set; }

        /// <summary>The floor the keypad enforces: <see cref="MinMinor"/> when there is one, otherwise zero.</summary>
        public long Min => MinMinor ?? 0;

        /// <summary>Whether a typed amount is acceptable as a sale price.</summary>
        public bool Allows(long priceMinor)
        {
            // Both bounds are inclusive, and a missing minimum acts as zero, so a negative amount
            // never passes. With MaxMinor 5000 and no MinMinor, 0 and 5000 pass but 5001 fails.
            return priceMinor >= Min && (MaxMinor is not { } max || priceMinor <= max);
        }

        /// <summary>Plain language for the keypad and for a refusal, in the same terms the owner set the range in.</summary>
        public string Describe()
        {
            // Amounts are formatted through Money.Usd; with no maximum and a zero floor only the
            // bare prompt is given, since a floor of zero says nothing.
            var low = Money.Usd(Min);
            if (MaxMinor is not { } high)
            {
                return Min > 0
                    ? $"Enter a price of at least {low}."
                    : "Enter the price.";
            }
            return $"Enter a price between {low} and {Money.Usd(high)}.";
        }
    }

    public sealed class OpenPriceProductConfiguration : IEntityTypeConfiguration<OpenPriceProduct>
    {
        public void Configure(EntityTypeBuilder<OpenPriceProduct> builder)
        {
            // The product id is the primary key, so a product has at most one open-price row.
            builder.HasKey(p => p.ProductId);
        }
    }
}

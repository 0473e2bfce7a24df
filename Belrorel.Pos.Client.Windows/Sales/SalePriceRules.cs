using System;

namespace Belrorel.Pos.Client.Windows.Sales
{
    /// <summary>
    /// Limits that apply when a cashier edits the price of a sale line.
    /// </summary>
    public static class SalePriceRules
    {
        /// <summary>How long a line's saved former price is kept.</summary>
        public static readonly TimeSpan KeepSavedPriceFor = TimeSpan.FromDays(28);

        /// <summary>How old catalog prices may be before they are treated as stale.</summary>
        public static readonly TimeSpan StaleCatalogAfter = TimeSpan.FromDays(1);

        /// <summary>Long enough to say what was changed and why, short enough to print and show.</summary>
        public const int MaxReasonLength = 200;
    }
}

/*
 * Holds per-line tax shares, per-rate totals in computation order, and their sum.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Application.Sales;

public sealed record TaxBreakdown(
    IReadOnlyList<IReadOnlyList<LineTaxShare>> Lines,
    IReadOnlyList<(TaxRule Rule, Money Total)> Totals,
    Money Total);

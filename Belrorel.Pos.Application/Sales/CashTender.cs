/*
 * Returns the change owed on a cash sale, refusing money in another currency and any amount below
 * the total; the currency check runs first so the comparison is between like amounts. Example:
 * total 18.50, given 20.00, returns 1.50; exact payment returns zero.
 */
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// Change due when a sale is settled in cash: the money handed over, less the total.
/// </summary>
public static class CashTender
{
    /// <exception cref="InvalidOperationException">Handed over in another currency, or not enough is handed over.</exception>
    public static Money ComputeChange(Money total, Money cashGiven)
    {
        if (total.Currency != cashGiven.Currency)
            throw new InvalidOperationException($"Cash currency {cashGiven.Currency} does not match sale currency {total.Currency}.");
        if (cashGiven < total)
            throw new InvalidOperationException($"Cash given ({cashGiven}) is less than total ({total}).");
        return cashGiven - total;
    }
}

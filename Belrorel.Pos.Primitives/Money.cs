/*
 * Holds an amount as a whole count of minor units plus its Currency, and builds it through Zero,
 * FromMinor or Usd. Adding, subtracting and comparing all go through EnsureSameCurrency first, so
 * mixing currencies throws InvalidOperationException instead of giving a number. Addition,
 * subtraction and scaling run in checked arithmetic, so overflow throws OverflowException rather
 * than wrapping. ToString always divides by 100, then renders USD as en-US currency and any other
 * currency as a two-decimal number followed by its code.
 */
using System.Globalization;

namespace Belrorel.Pos.Primitives;

/// <summary>
/// An amount of money, stored as an <b>integer</b> count of the currency's minor
/// units (USD: cents). Money is never a double, never a float — a float cannot
/// represent <c>0.10</c> exactly and the error compounds into wrong till totals.
/// </summary>
/// <remarks>
/// Precision is deliberately fixed at code level, not per store. The POS is
/// single-currency per deployment, so a stored precision could only ever vary
/// as 2. A configurable scale (0.001, 2, 3) is a V2 addition as a normal
/// additive migration, not a rewrite of this abstraction.
/// </remarks>
public readonly record struct Money(long MinorUnits, Currency Currency)
{
    /// <summary>Zero amount in the given currency.</summary>
    public static Money Zero(Currency currency) => new(0, currency);

    /// <summary>Money expressed directly in minor units of the currency.</summary>
    /// <remarks>
    /// Minor units are integral — truncating a fractional value into them is
    /// silent rounding, so callers pass whole minor units. Use explicit
    /// <c>(long)</c> casts where decimal input must be narrowed.
    /// </remarks>
    public static Money FromMinor(long minorUnits, Currency currency) => new(minorUnits, currency);

    /// <summary>US-dollar amount in cents.</summary>
    public static Money Usd(long cents) => new(cents, Currency.Usd);

    // Both operands must share a currency; silently adding USD to MMK would be a
    // correctness bug that compiles fine, so it is rejected at runtime.
    public static Money operator +(Money left, Money right)
    {
        // Runs the check before the sum, so mixing currencies never builds a Money. For example,
        // Usd(150) + Usd(275) gives 425 minor units in USD.
        EnsureSameCurrency(left, right);
        return new Money(checked(left.MinorUnits + right.MinorUnits), left.Currency);
    }

    /// <summary>
    /// The result takes left's currency, which the check has already proven equal to right's. For
    /// example, Usd(100) - Usd(250) gives -150, a negative amount and not an error.
    /// </summary>
    public static Money operator -(Money left, Money right)
    {
        EnsureSameCurrency(left, right);
        return new Money(checked(left.MinorUnits - right.MinorUnits), left.Currency);
    }

    /// <summary>Scales an amount by an integer factor, e.g. quantity times unit price.</summary>
    public static Money operator *(Money money, long factor) =>
        new(checked(money.MinorUnits * factor), money.Currency);

    /// <summary>Negates an amount — used for refunds and returns.</summary>
    public static Money operator -(Money money) => new(-money.MinorUnits, money.Currency);

    /// <summary>
    /// Comparing mixed currencies throws rather than returning false, so a caller cannot read "not
    /// less than" as a real answer.
    /// </summary>
    public static bool operator <(Money left, Money right)
    {
        EnsureSameCurrency(left, right);
        return left.MinorUnits < right.MinorUnits;
    }

    /// <summary>
    /// The &lt;= and &gt;= operators below are built from this operator and &lt;, so they also
    /// throw on mixed currencies.
    /// </summary>
    public static bool operator >(Money left, Money right)
    {
        EnsureSameCurrency(left, right);
        return left.MinorUnits > right.MinorUnits;
    }

    public static bool operator <=(Money left, Money right) => !(left > right);

    public static bool operator >=(Money left, Money right) => !(left < right);

    /// <summary>True when the amount is exactly zero minor units.</summary>
    public bool IsZero => MinorUnits == 0;

    /// <summary>True when the amount is greater than zero minor units.</summary>
    public bool IsPositive => MinorUnits > 0;

    /// <summary>True when the amount is less than zero minor units.</summary>
    public bool IsNegative => MinorUnits < 0;

    /// <summary>
    /// Formats the amount. USD gets the conventional <c>$1.00</c> rendering; an
    /// unknown currency gets the numeric amount with its ISO code appended.
    /// </summary>
    public override string ToString()
    {
        // The divisor is fixed at 100 whatever the currency, so 1234 minor units becomes 12.34.
        decimal major = (decimal)MinorUnits / 100m;

        // Equality compares the upper-cased ISO code, so an amount created with FromIso("usd")
        // also takes the dollar format.
        if (Currency == Currency.Usd)
        {
            // Pinned to en-US so the $ symbol and separators don't shift with the
            // ambient thread culture (tests run on developer machines).
            return major.ToString("C", CultureInfo.GetCultureInfo("en-US"));
        }

        // For example, 1234 minor units in EUR renders as "12.34 EUR", using invariant separators.
        return $"{major.ToString("F2", CultureInfo.InvariantCulture)} {Currency}";
    }

    /// <summary>
    /// Shared by +, -, &lt; and &gt;. The message names both codes so a mismatch can be traced from
    /// the exception alone.
    /// </summary>
    private static void EnsureSameCurrency(Money left, Money right)
    {
        if (left.Currency != right.Currency)
        {
            throw new InvalidOperationException(
                $"Cannot operate on mismatched currencies: {left.Currency} vs {right.Currency}.");
        }
    }
}

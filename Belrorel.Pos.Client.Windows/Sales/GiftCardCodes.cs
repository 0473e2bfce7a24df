/*
 * Checks, creates and formats gift-card codes. Normalize is the gate for keyed codes, and Generate
 * yields codes that already pass it. Last4, Mask and Group only reshape a code for display: a null
 * code gives a null Last4 and shows as "•••• ????", and Group turns "ABCDEFGHIJ" into "ABCD EFGH
 * IJ".
 */
using System.Security.Cryptography;
using System.Text;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// The till's view of gift-card code shape — the rules the till enforces before tendering and the
/// display forms it shows: normalize, then length (8-32), then ASCII-alphanumeric.
/// </summary>
public static class GiftCardCodes
{
    /// <summary>The shortest accepted code — eight alphanumerics.</summary>
    public const int MinLength = 8;

    /// <summary>The longest accepted code.</summary>
    public const int MaxLength = 32;

    /// <summary>
    /// Uppercases and drops the cosmetic separators the rule ignores (a space or hyphen, e.g. a
    /// manually keyed card code); null when the result is not a valid code.
    /// </summary>
    public static string? Normalize(string? input)
    {
        // Null, empty and whitespace-only input all answer null.
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var normalized = new StringBuilder(input.Length);
        // Example: "abcd-efgh 12" becomes "ABCDEFGH12", ten characters, and is accepted. "abc-def"
        // leaves six characters and fails the length check.
        foreach (var c in input)
        {
            if (c is ' ' or '-')
            {
                continue; // separators: ignored
            }

            // Only space and hyphen are skipped, so a tab or an accented letter such as é makes
            // the whole code invalid.
            if (!char.IsAsciiLetterOrDigit(c))
            {
                return null; // one disallowed character rejects the whole card
            }

            normalized.Append(char.ToUpperInvariant(c));
        }

        return normalized.Length is >= MinLength and <= MaxLength ? normalized.ToString() : null;
    }

    /// <summary>
    /// A freshly generated code — a non-zero first digit then fifteen more digits, all drawn
    /// from a cryptographic random source.
    /// </summary>
    public static string Generate()
    {
        Span<char> digits = stackalloc char[16];
        // GetInt32(9) gives 0 to 8, so the first digit is 1 to 9. Sixteen digits sit inside the
        // 8–32 range, so Normalize returns a generated code unchanged.
        digits[0] = (char)('1' + RandomNumberGenerator.GetInt32(9));
        for (var i = 1; i < digits.Length; i++)
        {
            digits[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        return new string(digits);
    }

    /// <summary>The last four characters of a code — the only part the till prints or logs.</summary>
    public static string? Last4(string? code) => code?.Length < 4 ? code : code?[^4..];

    /// <summary>How a card appears anywhere it is not being entered: a mask and its identifying last four.</summary>
    public static string Mask(string? codeOrLast4) => "•••• " + (Last4(codeOrLast4) ?? "????");

    /// <summary>
    /// The code in the conventional four-character groups for a customer slip — groups run
    /// to the code's own length, the last one short if it must be. Display only (normalization
    /// ignores the spaces).
    /// </summary>
    public static string Group(string code) => string.Join(' ',
        Enumerable.Range(0, (code.Length + 3) / 4).Select(i => code.Substring(i * 4, Math.Min(4, code.Length - i * 4))));
}

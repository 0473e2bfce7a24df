/*
 * Gives each till its own block of receipt numbers, picks the next one within it, and converts
 * numbers to and from the printed form. Format and TryParse split and rejoin a number as block
 * index and offset, so 70,000,042 prints as 07-000042 and parses back to the same value.
 */
using System.Globalization;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// Receipt numbering. A bare counter cannot be merged safely — two tills taking orders offline would start
/// at the same place and the server would have to renumber one of them, which is no answer at all — so
/// each till takes its own block, and a receipt reads <c>07-000042</c>: the terminal, then its number.
/// </summary>
public static class ReceiptNumbers
{
    public const long BlockSize = 10_000_000L;

    /// <summary>
    /// The range of numbers a terminal is allowed to use. Disjoint for any two terminals — and the
    /// 99 th block starts at 990 000 001, so it fits in 32-bit column types by a wide margin.
    /// </summary>
    public static (long Lo, long Hi) Block(int? terminalNumber)
    {
        // Null or negative terminal numbers all fall into block 0.
        var t = Math.Max(terminalNumber ?? 0, 0);
        // Both ends skip multiples of BlockSize: terminal 3 gets 30,000,001 to 39,999,999, so no
        // issued number has a zero offset.
        return (t * BlockSize + 1, (t + 1) * BlockSize - 1);
    }

    /// <summary>The next free number for this terminal, given the last one it took (if any). Throws when the block is exhausted rather than spilling into a neighbour's.</summary>
    public static long Next(int? terminalNumber, long? lastInBlock)
    {
        var b = Block(terminalNumber);
        // A missing last number, or one below this block, restarts at Lo; terminal 3 after
        // 30,000,041 gets 30,000,042.
        long next = lastInBlock is { } last && last >= b.Lo ? last + 1 : b.Lo;
        if (next > b.Hi)
            throw new InvalidOperationException("This terminal has used up its receipt numbers.");
        return next;
    }

    public static string Format(long number)
    {
        if (number < BlockSize)
            return number.ToString("D6", CultureInfo.InvariantCulture);

        var head = number / BlockSize;
        var tail = number % BlockSize;
        return string.Create(CultureInfo.InvariantCulture, $"{head:00}-{tail:000000}");
    }

    /// <summary>Accepts the printed form back in, since it's what the paper trail is read from.</summary>
    public static bool TryParse(string? text, out long number)
    {
        number = 0;
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s))
            return false;

        var dash = s.IndexOf('-');
        if (dash < 0)
            return long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;

        // NumberStyles.None rejects signs and spaces in either part, and the head limit keeps head
        // * BlockSize + tail within long.
        if (!long.TryParse(s[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out var head) ||
            !long.TryParse(s[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var tail) ||
            tail <= 0 || tail >= BlockSize || head > (long.MaxValue - BlockSize) / BlockSize)
            return false;

        number = head * BlockSize + tail;
        return true;
    }
}

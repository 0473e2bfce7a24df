/*
 * Builds one print job in memory. The constructor writes the reset command, each chainable call
 * appends commands or text, and ToArray returns everything written so far. Text is folded to ASCII
 * before it is wrapped, so widths count the characters actually printed. Wrap and TwoColumnLines
 * are pure helpers that lay out strings without touching the buffer.
 */
using System.Globalization;
using System.Text;

namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>Assembles one ticket's bytes: commands for the printer, text the printer can draw.</summary>
/// <remarks>
/// Text can only be ASCII: a CP437 printer has no way to draw "é" or "€", so accents are dropped, a few common
/// letters and symbols are spelled out ("ß" as "ss", "€" as "EUR", curly quotes as straight ones), control
/// characters become spaces and anything else becomes a question mark.
/// </remarks>
internal sealed class EscPosBuilder
{
    private readonly MemoryStream _ms = new();

    /// <param name="columns">Characters per line — 48 on a 80 mm roll, 32 on 58 mm.</param>
    public EscPosBuilder(int columns)
    {
        // Narrower paper is rejected before the buffer is touched; 16 keeps a double-width line at
        // 8 columns or more.
        if (columns < 16)
        {
            throw new ArgumentOutOfRangeException(nameof(columns), columns, "Paper must be at least 16 columns wide.");
        }

        Columns = columns;
        Write(EscPosCommands.Initialize);
    }

    public int Columns { get; }

    /// <summary>Bytes already composed elsewhere.</summary>
    public EscPosBuilder Raw(byte[] bytes)
    {
        Write(bytes);
        return this;
    }

    public EscPosBuilder Align(byte alignment)
    {
        Write(EscPosCommands.Align(alignment));
        return this;
    }

    public EscPosBuilder Center() => Align(EscPosCommands.AlignCenter);

    public EscPosBuilder Left() => Align(EscPosCommands.AlignLeft);

    /// <summary>Wrapped to the paper width — a ticket never carries a line the roll can't draw whole.</summary>
    public EscPosBuilder Text(string? text, byte style = EscPosCommands.StyleNormal)
    {
        if (text is null)
        {
            return this;
        }

        // Double-width characters take two columns, so a StyleDouble line on 48 columns wraps at
        // 24; emphasis alone keeps the full width.
        var width = (style & EscPosCommands.StyleDoubleWidth) != 0 ? Columns / 2 : Columns;
        // Folding happens before wrapping because it can lengthen text: "€5" becomes "EUR5", two
        // columns wider.
        foreach (var line in Wrap(ToAscii(text), width))
        {
            WriteLine(line, style);
        }

        return this;
    }

    public EscPosBuilder Bold(string text) => Text(text, EscPosCommands.StyleEmphasized);

    public EscPosBuilder Blank(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            _ms.WriteByte(EscPosCommands.LF);
        }

        return this;
    }

    public EscPosBuilder Separator(char c = '-') => Text(new string(c, Columns));

    /// <summary>Label on the left, figure on the right — the shape of every receipt total.</summary>
    public EscPosBuilder TwoColumn(string left, string right, byte style = EscPosCommands.StyleNormal)
    {
        // The style is applied to each line, and a double-width style lays the line out on half
        // the Columns, since each character takes two.
        var width = (style & EscPosCommands.StyleDoubleWidth) != 0 ? Columns / 2 : Columns;
        foreach (var line in TwoColumnLines(ToAscii(left), ToAscii(right ?? string.Empty), width))
        {
            WriteLine(line, style);
        }

        return this;
    }

    /// <summary>Opens the cash drawer.</summary>
    public EscPosBuilder DrawerKick(int pin)
    {
        Write(EscPosCommands.DrawerKick(pin));
        return this;
    }

    /// <summary>Feeds clear of the cutter before cutting.</summary>
    public EscPosBuilder Cut()
    {
        Blank(3);
        Write(EscPosCommands.PartialCut);
        return this;
    }

    public byte[] ToArray() => _ms.ToArray();

    /// <summary>
    /// Left and right on one line, the label wrapped into the room the figure leaves.
    /// </summary>
    public static IReadOnlyList<string> TwoColumnLines(string left, string right, int columns)
    {
        right ??= string.Empty;

        // A figure too wide to share a line with its label goes under it, right-aligned.
        if (right.Length >= columns - 1)
        {
            // Example on 32 columns: a 31-character figure leaves no room for a space and a label
            // column, so the label wraps across full lines and the figure follows, padded left to
            // 32.
            return Wrap(left, columns).Concat(new[] { right.PadLeft(columns) }).ToArray();
        }

        // One column is kept as the gap. On 48 columns with "12.50" the label gets 42 columns, and
        // "Latte" is followed by 38 spaces before the figure: 5 + 38 + 5 = 48.
        var labelWidth = columns - right.Length - 1;
        var label = Wrap(left, labelWidth);

        var lines = new List<string>(label.Count);
        // A label that wraps to no lines, such as one of only spaces wider than the room, still
        // yields one line holding the figure.
        var first = label.Count > 0 ? label[0] : string.Empty;
        lines.Add(first + new string(' ', columns - first.Length - right.Length) + right);
        for (var i = 1; i < label.Count; i++)
        {
            lines.Add(label[i]);
        }

        return lines;
    }

    /// <summary>
    /// Wraps at <paramref name="width"/> without breaking a word — a receipt reads better with "Sparkling" moved whole
    /// onto its own line than with "Sparklin" and "g Water 750ml" either side of the roll. A word longer
    /// than the whole line still has to break, since there's nothing else to cut at.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, int width)
    {
        // Width is clamped to at least 1, so a word break always takes at least one character.
        width = Math.Max(1, width);
        var lines = new List<string>();
        foreach (var source in text.Replace("\r", string.Empty).Split('\n'))
        {
            // A line that fits is kept as it is.
            if (source.Length <= width)
            {
                lines.Add(source);
                continue;
            }

            // A short indent is repeated on every wrapped piece; one of half the width or more is dropped, so it
            // can't eat the room the text needs.
            var indentLength = source.Length - source.TrimStart(' ').Length;
            // On 32 columns a two-space indent is under 16 and repeats on every piece; a 20-space
            // indent is dropped from all of them, the first included.
            var indent = indentLength < width / 2 ? new string(' ', indentLength) : string.Empty;
            var current = new StringBuilder(indent);
            var hasWord = false;

            // Empty entries are dropped, so in a line being re-flowed, runs of spaces collapse to
            // one and trailing spaces vanish.
            foreach (var word in source.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var remaining = word;
                while (remaining.Length > 0)
                {
                    if (current.Length + (hasWord ? 1 : 0) + remaining.Length <= width)
                    {
                        if (hasWord)
                        {
                            current.Append(' ');
                        }

                        current.Append(remaining);
                        hasWord = true;
                        remaining = string.Empty;
                    }
                    else if (hasWord)
                    {
                        // The line is flushed without consuming the word; the next loop pass
                        // retries the word on a fresh line.
                        lines.Add(current.ToString());
                        current.Clear().Append(indent);
                        hasWord = false;
                    }
                    else
                    {
                        // Reached only on a line with no word yet, so the word on its own is too
                        // long and must be cut.
                        var room = width - current.Length;

                        // With no room left after the indent the piece starts at column 0, so each pass
                        // still takes characters off the word.
                        if (room <= 0)
                        {
                            current.Clear();
                            room = width;
                        }

                        // Example, width 10 and no indent: "Sparklingwater" gives "Sparklingw"
                        // here, and the next pass places "ater" as an ordinary word.
                        current.Append(remaining.Substring(0, room));
                        lines.Add(current.ToString());
                        current.Clear().Append(indent);
                        remaining = remaining[room..];
                    }
                }
            }

            // The last unfinished piece is kept; a line of only spaces longer than the width
            // leaves no line at all.
            if (hasWord)
            {
                lines.Add(current.ToString());
            }
        }

        return lines;
    }

    /// <summary>Styled like the rest of the line, then back to normal — a doubled shop name mustn't double what follows it.</summary>
    private void WriteLine(string line, byte style)
    {
        if (style != EscPosCommands.StyleNormal)
        {
            Write(EscPosCommands.FontStyle(style));
            WriteText(line);
            Write(EscPosCommands.FontStyle(EscPosCommands.StyleNormal));
        }
        else
        {
            WriteText(line);
        }

        _ms.WriteByte(EscPosCommands.LF);
    }

    private void WriteText(string text)
    {
        if (text.Length == 0)
        {
            return;
        }

        // Every folded char lies between space and '~', so the cast to byte below keeps its
        // character code.
        var printable = ToAscii(text);
        var bytes = new byte[printable.Length];
        for (var i = 0; i < printable.Length; i++)
        {
            bytes[i] = (byte)printable[i];
        }

        _ms.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Folds text to printable ASCII: accents dropped, a few letters and symbols spelled out, control characters
    /// turned into spaces and anything else into "?".
    /// </summary>
    internal static string ToAscii(string text)
    {
        var sb = new StringBuilder(text.Length);
        // FormD splits a letter such as "é" into "e" plus a combining accent, which the next check
        // drops; letters with no decomposition, such as "ø", need the explicit cases below.
        var decomposed = text.Normalize(NormalizationForm.FormD);

        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];

            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            sb.Append(c switch
            {
                < ' ' => " ",
                <= '~' => c.ToString(),

                '–' or '—' or '−' => "-",
                '‘' or '’' => "'",
                '“' or '”' => "\"",
                '…' => "...",
                '\u00A0' => " ",
                'ß' => "ss",
                'Æ' => "AE",
                'æ' => "ae",
                'Ø' => "O",
                'ø' => "o",

                '€' => "EUR",
                '£' => "GBP",
                '×' => "x",
                '•' => "*",
                '·' => "-",
                '¢' => "c",

                _ => "?",
            });
        }

        return sb.ToString();
    }

    private void Write(byte[] bytes) => _ms.Write(bytes, 0, bytes.Length);
}

/*
 * Builds the test page bytes from the header and the printer settings. It prints a centered title,
 * then an identity and configuration block, then ruler lines sized to the configured column count.
 * Samples of each text style follow, and the page ends with a cut.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

public static partial class EscPosReportFormatter
{
    /// <summary>
    /// A test page: a column ruler to verify the paper is the width the settings claim, the
    /// emphasis styles, and an identity block to confirm which store and terminal the
    /// printer was set up from.
    /// </summary>
    public static byte[] FormatTestPage(PrintHeader header, PrinterSettings settings, DateTimeOffset? printedAt = null)
    {
        // Both the builder and the rulers use the configured column count, so a ruler that wraps
        // or falls short shows the setting does not match the paper.
        var columns = settings.Columns;
        var b = new EscPosBuilder(columns);

        b.Center();
        b.Text("TEST PAGE", EscPosSize.DoubleBoth);
        b.Text("DalteVex");
        b.Blank();

        b.Left();
        b.TwoColumn("Store", header.StoreName);
        if (header.LocationName is { Length: > 0 } location)
        {
            b.TwoColumn("Location", location);
        }

        b.TwoColumn("Terminal", header.TerminalName);
        if (header.EmployeeName is { Length: > 0 } employee)
        {
            b.TwoColumn("Printed by", employee);
        }

        // Host and port are shown only when the settings report the printer as configured.
        b.TwoColumn("Printer", settings.IsConfigured ? $"{settings.Host}:{settings.Port}" : "not set up");
        b.TwoColumn("Paper", $"{settings.PaperDescription} ({columns} columns)");
        b.TwoColumn("Drawer", $"pin {settings.DrawerPin}");
        b.TwoColumn("Printed", Stamp(printedAt ?? DateTimeOffset.Now));

        b.Blank();
        b.Text("Ruler - each line should fill the paper exactly:");
        b.Text(Ruler(columns, tens: true));
        b.Text(Ruler(columns, tens: false));
        // A line exactly columns characters wide; it needs at least 2 columns, because a negative
        // dash count makes the string constructor throw.
        b.Text("<" + new string('-', columns - 2) + ">");

        b.Blank();
        b.Text("Normal text");
        b.Bold("Bold text");
        b.Text("Double size", EscPosSize.DoubleBoth);
        // Alignment is returned to left so the rows that follow start from it.
        b.Center().Text("Centered").Align(EscPosAlign.Right).Text("Right").Left();
        b.TwoColumn("Totals line up", "$1,234.56");
        b.TwoColumn("on the right", "$7.00");
        b.Blank();
        b.Center().Text("If you can read this, the printer works.").Left();

        return b.Cut().ToArray();
    }

    /// <summary>A ruler line: tens as digits, units cycling through the ones.</summary>
    internal static string Ruler(int columns, bool tens)
    {
        var chars = new System.Text.StringBuilder(columns);
        for (var column = 1; column <= columns; column++)
        {
            // For 48 columns, the tens line has 1, 2, 3 and 4 under columns 10, 20, 30 and 40 and
            // spaces elsewhere, while the units line runs 1234567890 repeatedly and ends on 8.
            // Column 100 shows 0 on the tens line, because only the last digit is kept.
            chars.Append(
                tens
                    ? (column % 10 == 0 ? (char)('0' + (column / 10 % 10)) : ' ')
                    : (char)('0' + (column % 10)));
        }

        return chars.ToString();
    }
}

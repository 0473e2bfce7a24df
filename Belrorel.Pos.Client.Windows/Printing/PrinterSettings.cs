/*
 * The desk's receipt printer as an immutable record: a network address (blank means no printer,
 * so jobs go to files), the paper width, whether receipts print by themselves, and whether and on
 * which pin the cash drawer opens. Validate names the first thing wrong, or gives null; CanEdit
 * says who may change the settings.
 */
using Belrorel.Pos.Client.Windows.Printing.EscPos;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Where and how receipts print.</summary>
public sealed record PrinterSettings
{
    /// <summary>Host name or IP address of the network printer; null when none is set up.</summary>
    public string? Host { get; init; }

    /// <summary>The raw print port; receipt printers use 9100.</summary>
    public int Port { get; init; } = 9100;

    public PaperWidth Paper { get; init; } = PaperWidth.Mm80;

    public bool AutoPrint { get; init; } = true;

    public bool OpenDrawerOnCash { get; init; } = true;

    /// <summary>The drawer connector pin, 2 or 5.</summary>
    public int DrawerPin { get; init; } = 2;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);

    public string Address => $"{Host}:{Port}";

    public int Columns => Paper == PaperWidth.Mm58 ? EscPosReceiptFormatter.PaperColumns58 : EscPosReceiptFormatter.PaperColumns80;

    public string PaperDescription => $"{(int)Paper} mm";

    /// <summary>Null when the settings can be used, otherwise what is wrong with them.</summary>
    public string? Validate()
    {
        if (Port is < 1 or > 65535)
        {
            return "The port must be between 1 and 65535 (receipt printers use 9100).";
        }

        if (!Enum.IsDefined(Paper))
        {
            return "The paper must be 80 mm or 58 mm.";
        }

        return DrawerPin is 2 or 5 ? null : "The drawer is on pin 2 or pin 5.";
    }

    /// <summary>Only an owner or a manager may change the printer settings.</summary>
    public static bool CanEdit(Employee? employee) =>
        employee is { Role: EmployeeRole.Owner or EmployeeRole.Manager };
}

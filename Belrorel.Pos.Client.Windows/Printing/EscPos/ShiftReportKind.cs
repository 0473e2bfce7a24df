/*
 * The two shift report kinds a till can print, named X and Z.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>Shift report kind.</summary>
public enum ShiftReportKind
{
    X,
    Z,
}

/*
 * Builds the identity block for shift reports and test pages from the signed-in session: the
 * merchant, location, terminal and employee names, with placeholders before the till is activated.
 */
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Printing.EscPos;

namespace Belrorel.Pos.Client.Windows.Printing;

public static class PrintHeaders
{
    public static PrintHeader From(SessionState session) => new()
    {
        StoreName = session.CurrentMerchant?.Name ?? "DalteVex",
        LocationName = session.CurrentLocation?.Name,
        TerminalName = session.CurrentTerminal?.Name ?? "This terminal",
        EmployeeName = session.CurrentEmployee?.DisplayName,
    };
}

/*
 * Printing contract used by the rest of the client. It covers receipts with an optional drawer
 * kick, shift reports of a given kind under a print header, test pages, opening the drawer on its
 * own, and status checks. The test page and drawer calls take nullable settings, while
 * CheckStatusAsync requires them. Each job returns a PrintResult, and JobFinished passes that same
 * result type to listeners.
 */
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Printing.EscPos;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// Printing seam: prints receipts, shift reports and test pages, opens the drawer, checks status,
/// and raises JobFinished after every job.
/// </summary>
public interface IPrinterService
{
    PrinterSettings Settings { get; }

    string DisplayName { get; }

    event EventHandler<PrintResult>? JobFinished;

    Task<PrintResult> PrintReceiptAsync(ReceiptDocument document, bool openDrawer = false, CancellationToken cancellationToken = default);

    Task<PrintResult> PrintShiftReportAsync(ZReport report, ShiftReportKind kind, PrintHeader header, CancellationToken cancellationToken = default);

    Task<PrintResult> PrintTestPageAsync(PrintHeader header, PrinterSettings? settings, CancellationToken cancellationToken = default);

    Task<PrintResult> OpenDrawerAsync(PrinterSettings? settings = null, CancellationToken cancellationToken = default);

    Task<PrinterStatus> CheckStatusAsync(PrinterSettings settings, CancellationToken cancellationToken = default);
}

/*
 * A printer state with the message a cashier reads about it. NotSetUp and Unknown are the two
 * shared values for "no printer configured" and "not checked". CanPrint is false only for the
 * states that stop a job (no paper, cover open, offline); Label is the short text of the shell's
 * printer light.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Receipt printer status and its message.</summary>
public sealed record PrinterStatus(PrinterState State, string Message)
{
    public static readonly PrinterStatus NotSetUp =
        new(PrinterState.NotSetUp, "No printer set up: receipts are saved to files.");

    public static readonly PrinterStatus Unknown =
        new(PrinterState.Unknown, "Printer status not known yet.");

    public bool CanPrint => State is not (PrinterState.NoPaper or PrinterState.CoverOpen or PrinterState.Offline);

    public string Label => State switch
    {
        PrinterState.NotSetUp => "No printer",
        PrinterState.Online => "Printer ready",
        PrinterState.PaperLow => "Paper low",
        PrinterState.NoPaper => "Out of paper",
        PrinterState.CoverOpen => "Cover open",
        PrinterState.Offline => "Printer offline",
        _ => "Printer ?",
    };
}

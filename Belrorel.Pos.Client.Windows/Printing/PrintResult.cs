/*
 * The outcome of one print job, drawer kick or test page: whether it went through, the message to
 * show when it did not, the printer status learned on the way, and whether the cash drawer opened.
 * Success keeps a detail of where the job went: the printer's address or the saved file's path.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>What one printing job gave back.</summary>
public sealed record PrintResult(
    bool IsSuccess,
    string? ErrorMessage = null,
    PrinterStatus? Status = null,
    bool DrawerOpened = false,
    string? Detail = null)
{
    public static PrintResult Success(string? detail) => new(true, Detail: detail);

    public static PrintResult Failure(string message, PrinterStatus? status = null) => new(false, message, status);
}

/*
 * Turns a reprint attempt into a till message: with no print result the text alone is shown,
 * otherwise it names the item and says whether it printed.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>What reprinting the newest receipt or shift report gave back.</summary>
public sealed record ReprintResult(PrintResult? Print, string What)
{
    public bool IsSuccess => Print?.IsSuccess == true;

    public string Message => Print is null
        ? What
        : Print.IsSuccess ? $"{What} reprinted." : $"{What} didn't print: {Print.ErrorMessage}";

    /// <summary>Nothing to reprint; the message says why.</summary>
    public static ReprintResult Nothing(string message) => new(null, message);
}

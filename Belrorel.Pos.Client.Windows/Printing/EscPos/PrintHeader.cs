/*
 * Holds the store, location, terminal and employee names printed at the top of both the shift
 * report and the test page.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>
/// The identity block printed at the top of every receipt and test page: what store, on which
/// terminal, and who printed it.
/// </summary>
public sealed record PrintHeader
{
    public required string StoreName { get; init; }

    /// <summary>
    /// Optional; the test page prints it only when it is non-empty.
    /// </summary>
    public string? LocationName { get; init; }

    public required string TerminalName { get; init; }

    /// <summary>The signed-in employee; <see langword="null"/> for a test page before anyone signs in.</summary>
    public string? EmployeeName { get; init; }
}

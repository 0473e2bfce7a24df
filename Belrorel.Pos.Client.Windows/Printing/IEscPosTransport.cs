/*
 * Contract for the raw byte path to a printer: send a named job, optionally checking status first,
 * and query printer status.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// The byte path to a printer.
/// </summary>
public interface IEscPosTransport
{
    string DisplayName { get; }

    Task<PrintResult> SendAsync(byte[] job, string jobName, bool checkStatusFirst, CancellationToken cancellationToken);

    Task<PrinterStatus> GetStatusAsync(CancellationToken cancellationToken);
}

/*
 * Acts as a print transport when no printer is attached. Each job's bytes are written unchanged to
 * a new .bin file named from the job and the time, and success comes back carrying the saved path.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

using System;

using Microsoft.Extensions.Logging;

/// <summary>
/// The no-hardware transport: writes each job into the output directory as a .bin file.
/// </summary>
public sealed class EscPosFilePrinterService(
    string outputDirectory,
    ILogger<EscPosFilePrinterService>? logger = null) : IEscPosTransport
{
    public string DisplayName => "File (ESC/POS capture)";

    public async Task<PrintResult> SendAsync(byte[] job, string jobName, bool checkStatusFirst, CancellationToken cancellationToken)
    {
        // The job name goes into the file name; anything a file name can't take becomes a dash.
        var safeName = new string(jobName.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
        // A UTC timestamp to the millisecond keeps repeated jobs with the same name in separate
        // files.
        var fileName = $"{safeName}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.bin";

        try
        {
            Directory.CreateDirectory(outputDirectory);
            var path = Path.Combine(outputDirectory, fileName);
            await File.WriteAllBytesAsync(path, job, cancellationToken);
            logger?.LogInformation("Wrote {Bytes} ESC/POS bytes to {Path}", job.Length, path);
            // Even a saved file reports NotSetUp, since no printer was reached.
            return PrintResult.Success(path) with { Status = PrinterStatus.NotSetUp };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogError(ex, "Failed to write {Job} to {Directory}", jobName, outputDirectory);
            return PrintResult.Failure("Couldn't save the receipt file: " + ex.Message);
        }
    }

    public Task<PrinterStatus> GetStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(PrinterStatus.NotSetUp);
}

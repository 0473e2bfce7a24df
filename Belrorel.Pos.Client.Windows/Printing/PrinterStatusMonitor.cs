/*
 * Keeps the shell's printer light current. A background loop asks the printer service for the
 * status of the saved settings at start, then every minute or sooner when RequestCheck wakes it.
 * A refused print job shows the status that stopped it at once, and every finished job asks for a
 * check. Changed is raised only when the status differs.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>The printer status the shell shows, kept current in the background.</summary>
public sealed class PrinterStatusMonitor : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IPrinterService _printer;
    private readonly ILogger<PrinterStatusMonitor>? _logger;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private PrinterStatus _current = PrinterStatus.Unknown;

    public PrinterStatusMonitor(IPrinterService printer, ILogger<PrinterStatusMonitor>? logger = null)
    {
        _printer = printer;
        _logger = logger;
        _printer.JobFinished += OnJobFinished;
    }

    public PrinterStatus Current => _current;

    public event EventHandler<PrinterStatus>? Changed;

    /// <summary>Asks the loop to check again now; extra requests before it runs collapse into one.</summary>
    public void RequestCheck()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { /* a check is already due */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Publish(await _printer.CheckStatusAsync(_printer.Settings, stoppingToken));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed check never ends the loop; the next one runs after the interval.
                _logger?.LogWarning(ex, "Printer status check failed");
            }

            try
            {
                await _wake.WaitAsync(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void OnJobFinished(object? sender, PrintResult result)
    {
        // A refused job says at once what stopped it; a job that went through may not have asked
        // (a drawer kick skips the status), so every job is followed by a check.
        if (!result.IsSuccess && result.Status is { } status)
        {
            Publish(status);
        }

        RequestCheck();
    }

    private void Publish(PrinterStatus status)
    {
        if (Interlocked.Exchange(ref _current, status) != status)
        {
            Changed?.Invoke(this, status);
        }
    }
}

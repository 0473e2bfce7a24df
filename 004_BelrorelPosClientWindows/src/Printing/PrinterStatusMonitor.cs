/*
 * Keeps the shell's printer light current. A background loop asks the printer service for the
 * status of the saved settings at start, then every minute or sooner when RequestCheck wakes it.
 * Every finished print job reports the status it learned, so the light follows a job at once; a
 * job that learned nothing asks for a check. Changed is raised only when the status differs.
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

    public override void Dispose()
    {
        _printer.JobFinished -= OnJobFinished;
        base.Dispose();
    }

    private void OnJobFinished(object? sender, PrintResult result)
    {
        if (result.Status is { } status)
        {
            Publish(status);
        }
        else
        {
            RequestCheck();
        }
    }

    private void Publish(PrinterStatus status)
    {
        if (Interlocked.Exchange(ref _current, status) != status)
        {
            Changed?.Invoke(this, status);
        }
    }
}

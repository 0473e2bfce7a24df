/*
 * Runs a background loop that asks the activation service to refresh terminal status. It pauses
 * one second at startup, then repeats two steps until the host stops: a refresh when the session
 * is activated, then a fifteen-minute wait. A refresh failure is logged and never ends the loop.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// Background reconciliation through <c>GET terminal/me</c> every 15 minutes while the terminal
/// is activated. The first pass runs shortly after startup; a failure of any kind is logged and
/// retried on the next pass.
/// </summary>
public sealed class TerminalStatusRefresher : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(1);

    // Long enough that offline stretches still reconcile; short enough that a lapsing or
    // reactivated subscription reaches a waiting terminal inside one cashier shift.
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly TerminalActivationService _activation;
    private readonly TerminalSession _terminal;
    private readonly ILogger<TerminalStatusRefresher> _logger;

    public TerminalStatusRefresher(
        TerminalActivationService activation,
        TerminalSession terminal,
        ILogger<TerminalStatusRefresher> logger)
    {
        _activation = activation;
        _terminal = terminal;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The initial pass shares the loop body below, so startup and every later refresh always
        // follow the same branch.
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Stopping during the startup pause exits without any refresh.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // An unactivated terminal skips the call but still waits the full interval, so a
            // terminal activated mid-wait gets its first refresh up to 15 minutes later.
            if (_terminal.IsActivated)
            {
                try
                {
                    await _activation.RefreshAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                when (stoppingToken.IsCancellationRequested)
                {
                    // Only a cancellation caused by host shutdown ends the loop. A cancellation
                    // while the token is still live, such as a timed-out call, falls to the catch
                    // below and is logged.
                    break;
                }
                catch (Exception ex)
                {
                    // Deliberately broad: any failure mode reconciles to "try again later" -- a
                    // reconciliation pass must never kill the loop.
                    _logger.LogWarning(ex, "Terminal status refresh failed");
                }
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the wait ends the loop.
                break;
            }
        }
    }
}

/*
 * Drains the outbox to the server in the background. Each round, while the terminal is activated,
 * it first turns pending audit events into outbox rows, then sends the due Pending and Failed rows
 * by Priority (highest first) and SequenceNumber, each as its stored Method, Endpoint and Payload
 * with its Idempotency-Key, through the "Belrorel.Pos.Sync" client. A 2xx marks the row Synced.
 * Network failures, 5xx, 408, 429 and request_in_progress leave it Failed with a growing backoff; a
 * network failure also ends the round, since the next row would fail the same way. 401 and 403
 * end the round and leave the row Pending (the credential handler has already told the session).
 * Any other refusal dead-letters the row with the error body's code and detail. Between rounds it
 * waits on OutboxSignal, or the idle interval because most writers never poke.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Persistence;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>The outbox drain, run as a hosted service.</summary>
public sealed class SyncEngine : BackgroundService
{
    private static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(30);

    // The first retry waits FirstRetry, and each further failure doubles it, up to MaxRetry.
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(15);

    // Rows read per query; a full batch starts the next round without waiting.
    private const int BatchSize = 100;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TerminalSession _terminal;
    private readonly OutboxSignal _signal;
    private readonly SyncStatus _status;
    private readonly ILogger<SyncEngine> _logger;

    public SyncEngine(
        IServiceScopeFactory scopeFactory,
        IHttpClientFactory httpClientFactory,
        TerminalSession terminal,
        OutboxSignal signal,
        SyncStatus status,
        ILogger<SyncEngine> logger)
    {
        _scopeFactory = scopeFactory;
        _httpClientFactory = httpClientFactory;
        _terminal = terminal;
        _signal = signal;
        _status = status;
        _logger = logger;
    }

    /// <summary>How a row's send ended.</summary>
    private enum Outcome { Synced, Retry, Offline, Unauthorized, DeadLetter }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await ResetInProgressAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Those rows wait for the next start; a fault here must not stop the host.
            _logger.LogWarning(ex, "Outbox rows left in progress could not be reset");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var more = false;
            // An unactivated terminal has no credential, so nothing is sent until activation.
            if (_terminal.IsActivated)
            {
                try
                {
                    more = await RunRoundAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A failed round (the database, say) is retried on the next one.
                    _logger.LogWarning(ex, "Outbox sync round failed");
                }
            }

            if (more)
            {
                continue;
            }

            try
            {
                await _signal.WaitAsync(IdleWait, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A row left InProgress by a process that stopped mid-send goes back to Pending; the server
    /// recognises a resend by its idempotency key.
    /// </summary>
    private async Task ResetInProgressAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
        foreach (var entry in await db.OutboxEntries.Where(e => e.Status == OutboxStatus.InProgress).ToListAsync(cancellationToken))
        {
            entry.Status = OutboxStatus.Pending;
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>One round; true when a full batch was read and more rows may be due.</summary>
    private async Task<bool> RunRoundAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ClientDbContext>();

        try
        {
            // Nothing else turns pending audit events into outbox rows.
            await AuditBatcher.FlushAsync(db, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An audit row that cannot be batched must not hold back the sales behind it.
            _logger.LogWarning(ex, "Audit events could not be batched");
            db.ChangeTracker.Clear();
        }

        // Captured first: EF cannot translate DateTimeOffset.UtcNow against SQLite.
        var now = DateTimeOffset.UtcNow;
        var due = await db.OutboxEntries
            .Where(e => (e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Failed)
                        && (e.NextAttemptAt == null || e.NextAttemptAt <= now))
            .OrderByDescending(e => e.Priority)
            .ThenBy(e => e.SequenceNumber)
            .Take(BatchSize)
            .ToListAsync(cancellationToken);

        var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        bool? reached = null;
        var stopped = false;
        if (due.Count > 0)
        {
            _status.State = SyncIndicatorState.Syncing;
        }

        foreach (var entry in due)
        {
            entry.Status = OutboxStatus.InProgress;
            entry.LastAttemptAt = DateTimeOffset.UtcNow;
            entry.AttemptCount++;
            await db.SaveChangesAsync(cancellationToken);

            var outcome = await SendAsync(client, entry, cancellationToken);
            reached = outcome != Outcome.Offline;
            stopped = outcome is Outcome.Offline or Outcome.Unauthorized;
            await db.SaveChangesAsync(cancellationToken);
            if (stopped)
            {
                break;
            }
        }

        // After an offline round with nothing due, a probe tells whether the server is back.
        if (reached is null && _status.State == SyncIndicatorState.Offline)
        {
            reached = await ProbeAsync(client, cancellationToken);
        }
        await PublishAsync(db, reached, cancellationToken);
        return !stopped && due.Count == BatchSize;
    }

    /// <summary>Sends one row and records the outcome on it; the caller saves.</summary>
    private async Task<Outcome> SendAsync(HttpClient client, OutboxEntry entry, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(new HttpMethod(entry.Method), entry.Endpoint)
        {
            // The stored payload goes out unchanged, byte for byte.
            Content = new StringContent(entry.Payload, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("Idempotency-Key", entry.IdempotencyKey.ToString());

        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            entry.LastErrorCode = null;
            entry.LastError = ex.Message;
            RetryLater(entry);
            return Outcome.Offline;
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                entry.Status = OutboxStatus.Synced;
                entry.SyncedAt = DateTimeOffset.UtcNow;
                entry.ServerErrorCount = 0;
                entry.LastError = null;
                entry.LastErrorCode = null;
                return Outcome.Synced;
            }

            var (code, detail) = Refunds.RefundsApiClient.ParseError(await response.Content.ReadAsStringAsync(cancellationToken));
            entry.LastErrorCode = code;
            entry.LastError = detail ?? $"HTTP {status}";
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Not the row's fault: it waits, untouched, for a credential or subscription fix.
                entry.Status = OutboxStatus.Pending;
                return Outcome.Unauthorized;
            }
            if (status >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                || code == "request_in_progress")
            {
                RetryLater(entry);
                return Outcome.Retry;
            }

            // Retrying won't help: the server has judged this body.
            entry.Status = OutboxStatus.DeadLetter;
            _logger.LogWarning("Outbox entry {Id} ({EntityType}) refused: HTTP {Status} {Code}", entry.Id, entry.EntityType, status, code);
            return Outcome.DeadLetter;
        }
    }

    /// <summary>Failed, due again after 5 s, 10 s, 20 s … up to 15 minutes; the caller has set the error.</summary>
    private static void RetryLater(OutboxEntry entry)
    {
        entry.ServerErrorCount++;
        var delay = TimeSpan.FromTicks(Math.Min(
            FirstRetry.Ticks * (1L << Math.Min(entry.ServerErrorCount - 1, 20)),
            MaxRetry.Ticks));
        entry.Status = OutboxStatus.Failed;
        entry.NextAttemptAt = DateTimeOffset.UtcNow + delay;
    }

    /// <summary>True when the server answers its health probe at all.</summary>
    private static async Task<bool> ProbeAsync(HttpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync("/healthz", cancellationToken);
            return true;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Counts the queue and sets the indicator: offline when the server was not reached, else
    /// dead-letter when any row was refused for good, else pending or synced.
    /// </summary>
    private async Task PublishAsync(ClientDbContext db, bool? reached, CancellationToken cancellationToken)
    {
        var pending = await db.OutboxEntries.CountAsync(
            e => e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Failed || e.Status == OutboxStatus.InProgress,
            cancellationToken);
        var deadLetters = await db.OutboxEntries.CountAsync(e => e.Status == OutboxStatus.DeadLetter, cancellationToken);
        _status.PendingCount = pending;
        _status.DeadLetterCount = deadLetters;
        if (reached == true)
        {
            _status.LastSyncedAt = DateTimeOffset.UtcNow;
        }
        _status.State = reached == false ? SyncIndicatorState.Offline
            : deadLetters > 0 ? SyncIndicatorState.DeadLetter
            : pending > 0 ? SyncIndicatorState.Pending
            : SyncIndicatorState.OnlineSynced;
    }
}

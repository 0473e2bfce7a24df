/*
 * Turns receipts, shift reports, test pages and drawer kicks into ESC/POS bytes and sends each
 * through one shared gate, so only one job reaches a printer at a time. Each call reads the
 * current settings once, formats the bytes, and picks a transport: a network one when the printer
 * is configured, the file transport otherwise. Every send passes through SendAsync, which turns
 * any error except cancellation into a failure result and then raises JobFinished.
 */
using Microsoft.Extensions.Logging;

using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Client.Windows.Printing.EscPos;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Что печатать на чек — формат-агностичный контракт.</summary>
public sealed record ReceiptTaxLine(string Label, Money Amount);

public sealed record ReceiptPaymentLine {
    public required string TenderLabel { get; init; }
    public required Money Amount { get; init; }

    /// <summary>Для наличных — сдача.</summary>
    public Money? ChangeGiven { get; init; }
    public string? CardBrand { get; init; }
    public string? CardLast4 { get; init; }

    /// <summary>Внешний план / код авторизации / ссылка.</summary>
    public string? Note { get; init; }
}

public sealed record ReceiptFooter {
    public string? ThankYouMessage { get; init; }
    public string? ReturnPolicy { get; init; }
}

/// <summary>
/// Диспетчер печати — единственный, с кем говорит остальное приложение. Пропускает
/// одну задачу за раз; если сетевой принтер не настроен, пишет в файл-транспорт.
/// Ошибки печати превращаются в неудачный результат, так что продажа завершается
/// с сообщением, когда принтер не может принять ее.
/// </summary>
public sealed class ReceiptPrinter : IPrinterService {
    private readonly PrinterSettingsStore _settings;
    private readonly IEscPosTransport _fileFallback;
    private readonly Func<PrinterSettings, IEscPosTransport> _networkFactory;
    private readonly ILogger<ReceiptPrinter>? _logger;
    /// <summary>
    /// Shared by every job, drawer kicks included, so bytes from two jobs never interleave on one
    /// transport.
    /// </summary>
    private readonly SemaphoreSlim _oneJobAtATime = new(1, 1);

    public ReceiptPrinter(
        PrinterSettingsStore settings,
        IEscPosTransport fileFallback,
        Func<PrinterSettings, IEscPosTransport>? networkFactory = null,
        ILogger<ReceiptPrinter>? logger = null) {
        _settings = settings;
        _fileFallback = fileFallback;
        // The default factory builds a new network transport on every call, so each job and each
        // DisplayName read gets its own connection object.
        _networkFactory = networkFactory ?? (s => new NetworkEscPosPrinterService(s.Host, s.Port, logger));
        _logger = logger;
    }

    public PrinterSettings Settings => _settings.Current;

    public string DisplayName => Transport(Settings).DisplayName;

    public event EventHandler<PrintResult>? JobFinished;

    public async Task<PrintResult> PrintReceiptAsync(
        ReceiptDocument document,
        bool openDrawer,
        CancellationToken cancellationToken) {
        var settings = Settings;
        // The drawer pin is passed only when the drawer should open, so the kick goes into the
        // same byte stream as the receipt.
        var bytes = EscPosReceiptFormatter.Format(
            document, settings.Columns, openDrawer ? settings.DrawerPin : null);
        // A refund whose receipt number is 1042 gets the job name "refund-1042"; every other kind
        // gets "receipt-1042".
        var jobName = (document.Kind == ReceiptKind.Refund ? "refund" : "receipt")
            + "-" + document.Header.ReceiptNumber;
        var result = await SendAsync(settings, bytes, jobName, cancellationToken);
        if (!openDrawer) return result;
        // On success the kick was already sent inside the receipt bytes, so the drawer counts as
        // opened.
        if (result.IsSuccess) return result with { DrawerOpened = true };

        // Печать не удалась, но принтер на связи — ящик все равно пробуем открыть
        // отдельной командой.
        if (result.Status?.State is PrinterState.NoPaper or PrinterState.CoverOpen) {
            // This second send waits on the gate again, which works because SendAsync released it
            // before returning.
            var kick = await OpenDrawerAsync(settings, cancellationToken);
            return result with { DrawerOpened = kick.IsSuccess };
        }

        return result;
    }

    public Task<PrintResult> PrintShiftReportAsync(
        ZReport report,
        ShiftReportKind kind,
        PrintHeader header,
        CancellationToken cancellationToken) {
        var settings = Settings;
        var bytes = EscPosReportFormatter.FormatShiftReport(
            report, kind, header, settings.Columns);
        // The job name is the enum member's name in lower case with "-report" added.
        return SendAsync(settings, bytes, kind.ToString().ToLowerInvariant() + "-report", cancellationToken);
    }

    public Task<PrintResult> PrintTestPageAsync(
        PrintHeader header, PrinterSettings? settings, CancellationToken cancellationToken) {
        // Settings passed in take the place of the stored ones for this page only.
        var s = settings ?? Settings;
        return SendAsync(
            s, EscPosReportFormatter.FormatTestPage(header, s), "testpage", cancellationToken);
    }

    public Task<PrintResult> OpenDrawerAsync(PrinterSettings? settings, CancellationToken cancellationToken) {
        var s = settings ?? Settings;
        var bytes = EscPosCommands.Initialize
            .Concat(EscPosCommands.DrawerKick(s.DrawerPin))
            .ToArray();
        // Открытие ящика не должно ждать проверки статуса принтера.
        return SendAsync(s, bytes, "drawer", cancellationToken, checkStatusFirst: false);
    }

    public async Task<PrinterStatus> CheckStatusAsync(
        PrinterSettings? settings, CancellationToken cancellationToken) {
        var s = settings ?? Settings;
        // An unconfigured printer reports NotSetUp at once and never queries the file transport.
        if (!s.IsConfigured) return PrinterStatus.NotSetUp;
        try {
            return await Transport(s).GetStatusAsync(cancellationToken);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger?.LogWarning(ex, "Printer status check failed");
            return new PrinterStatus(PrinterState.Offline, ex.Message);
        }
    }

    // ---- внутреннее -----------------------------------------------------

    private IEscPosTransport Transport(PrinterSettings s) =>
        s.IsConfigured ? _networkFactory(s) : _fileFallback;

    private async Task<PrintResult> SendAsync(
        PrinterSettings s, byte[] bytes, string jobName, CancellationToken cancellationToken,
        bool checkStatusFirst = true) {
        // If the token is cancelled while waiting, the exception is thrown before the try, so
        // nothing is released that was never acquired.
        await _oneJobAtATime.WaitAsync(cancellationToken);
        PrintResult result;
        try {
            result = await Transport(s).SendAsync(
                bytes, jobName, checkStatusFirst, cancellationToken);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger?.LogError(ex, "Printing {Job} failed", jobName);
            result = PrintResult.Failure("Printing failed: " + ex.Message);
        } finally {
            _oneJobAtATime.Release();
        }

        // Raised after the gate is released, for successes and for caught failures alike.
        JobFinished?.Invoke(this, result);
        return result;
    }
}

/*
 * Reprints the newest receipt for the signed-in terminal, or a given sale by id, rebuilding it
 * from the local database without asking the server. ReprintLastAsync finds the latest completed
 * sale and the latest refund for this terminal that match the session's training mode. It then
 * hands the newer one to the sale or refund path, sharing one scoped ClientDbContext. Each path
 * checks the session, loads the record with its child rows, resolves the cashier, renders the
 * document, prints it and writes an audit entry when an audit log was supplied.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>
/// Rebuilds a stored receipt from local data and prints it again.
/// 
/// Nothing here asks the server. A cashier reprinting the last receipt is
/// usually doing it because the printer failed — and a printer failure is
/// exactly when the network is likely down too. The local database already
/// holds every sale's lines, taxes and payments; a receipt is the same data
/// on paper, so it can be rebuilt without a round trip.
/// </summary>
public sealed class ReceiptReprinter
{
    /// <summary>
    /// Each public call opens its own scope and disposes it on return, so a ClientDbContext serves
    /// only one reprint.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly SessionState _session;
    private readonly IPrinterService _printer;
    /// <summary>
    /// Optional; when null, the store's own text is left off the receipt.
    /// </summary>
    private readonly StoreReceiptTextStore? _storeText;

    /// <summary>
    /// Optional; when null, reprints are not audited.
    /// </summary>
    private readonly TillAuditLog? _audit;

    public ReceiptReprinter(IServiceScopeFactory scopes, SessionState session, IPrinterService printer,
        StoreReceiptTextStore? storeText = null, TillAuditLog? audit = null)
    {
        _audit = audit;
        _storeText = storeText;
        _scopes = scopes;
        _session = session;
        _printer = printer;
    }

    /// <summary>
    /// Reprint whichever receipt was carried out last on this terminal.
    /// Sale or refund, whichever is more recent.
    /// </summary>
    public async Task<ReprintResult> ReprintLastAsync(CancellationToken cancellationToken)
    {
        // Only the terminal is checked here because both queries filter on its id; merchant and
        // location are checked later in HasContext.
        var terminal = _session.CurrentTerminal;
        if (terminal is null)
            return ReprintResult.Nothing("Sign in to reprint receipts.");

        // The scope stays open until the awaited print path returns, because the private overloads
        // use this same context.
        using var scope = _scopes.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<ClientDbContext>();

        // Training handed back a receipt for a sale that was never booked.
        // That is exactly the paper someone walks off with, and reprinting it
        // later is how a demo or a test run ends up in front of a customer.
        var lastSale = await ctx.Transactions.AsNoTracking()
            .Where(t => t.TerminalId == terminal.Id && t.Status == TransactionStatus.Completed
                        && t.IsTrainingMode == _session.IsTrainingMode)
            .OrderByDescending(t => t.ClientRecordedAt)
            .Select(t => new { t.Id, t.ClientRecordedAt })
            .FirstOrDefaultAsync(cancellationToken);

        // Refunds carry no training flag of their own, so a refund counts as training only if a
        // RefundExtras row marks it so; a refund with no such row is treated as real.
        var trainingRefunds = ctx.RefundExtras.Where(e => e.IsTrainingMode).Select(e => e.RefundId);
        // Comparing Contains against IsTrainingMode picks training refunds during a training
        // session and all other refunds otherwise.
        var lastRefund = await ctx.Refunds.AsNoTracking()
            .Where(r => r.TerminalId == terminal.Id
                        && trainingRefunds.Contains(r.Id) == _session.IsTrainingMode)
            .OrderByDescending(r => r.ClientRecordedAt)
            .Select(r => new { r.Id, r.ClientRecordedAt })
            .FirstOrDefaultAsync(cancellationToken);

        if (lastSale is null && lastRefund is null)
            return ReprintResult.Nothing("No receipts on this terminal yet.");

        // The refund wins only when strictly newer: with a sale at 10:00 and a refund at 10:05 the
        // refund prints; equal timestamps print the sale.
        if (lastRefund is not null && (lastSale is null || lastRefund.ClientRecordedAt > lastSale.ClientRecordedAt))
            return await ReprintRefundAsync(ctx, lastRefund.Id, cancellationToken);

        // lastSale cannot be null here: both being null returned above, and a null sale with a
        // refund present takes the refund branch.
        return await ReprintSaleAsync(ctx, lastSale!.Id, cancellationToken);
    }

    /// <summary>
    /// Prints a sale chosen by id without the terminal or training-mode filters used by
    /// ReprintLastAsync, so any locally stored sale can be reprinted.
    /// </summary>
    public async Task<ReprintResult> ReprintSaleAsync(TransactionId id, CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
        return await ReprintSaleAsync(ctx, id, cancellationToken);
    }

    private async Task<ReprintResult> ReprintSaleAsync(ClientDbContext ctx, TransactionId id,
        CancellationToken cancellationToken)
    {
        // This path can be reached without ReprintLastAsync's terminal check, and the render call
        // below assumes merchant, location and terminal are set.
        if (!HasContext(out var problem))
            return problem;

        // The Includes bring in the lines, payments, cart taxes and customer that the renderer
        // prints; a no-tracking query does not load them otherwise.
        var sale = await ctx.Transactions.AsNoTracking()
            .Include(t => t.LineItems).Include(t => t.Payments).Include(t => t.CartTaxes).Include(t => t.Customer)
            .FirstOrDefaultAsync(t => t.Id == id, cancellationToken);

        if (sale is null)
            return ReprintResult.Nothing("That sale is no longer on this terminal.");

        var cashier = await CashierAsync(ctx, sale.EmployeeId, cancellationToken);
        var manualEntries = await ManualCardEntry.LoadForAsync(ctx, sale.Id, cancellationToken);

        var document = ReceiptRenderer.Render(
            sale,
            _session.CurrentMerchant!,
            _session.CurrentLocation!,
            _session.CurrentTerminal!,
            cashier,
            storeText: _storeText?.Current,
            manualEntries: manualEntries,
            lines: await SaleLineExtra.LoadForAsync(ctx, sale.Id, cancellationToken),
            storedValue: await StoredValuePayment.LoadForAsync(ctx, sale.Id.ToString(), cancellationToken),
            isReprint: true);

        // The audit entry is written whatever the print result, and it names the employee doing
        // the reprint, not the original cashier.
        var result = await _printer.PrintReceiptAsync(document, cancellationToken: cancellationToken);
        _audit?.Record("receipt.reprinted", _session.CurrentEmployee?.Id,
            receiptNumber: document.Header.ReceiptNumber, transactionId: sale.Id);
        return new ReprintResult(result, $"Receipt #{document.Header.ReceiptNumber}");
    }

    private async Task<ReprintResult> ReprintRefundAsync(ClientDbContext ctx, RefundId id,
        CancellationToken cancellationToken)
    {
        if (!HasContext(out var problem))
            return problem;

        // FirstAsync throws if the id is missing; on this path the id was just read from the same
        // context by ReprintLastAsync.
        var refund = await ctx.Refunds.AsNoTracking()
            .Include(r => r.LineItems).Include(r => r.Payments)
            .FirstAsync(r => r.Id == id, cancellationToken);

        // Stays null when the refund has no original transaction id.
        long? originalReceipt = null;
        if (refund.OriginalTransactionId is { } originalId)
            originalReceipt = await ctx.Transactions.AsNoTracking()
                .Where(t => t.Id == originalId)
                .Select(t => t.ReceiptNumber)
                .FirstOrDefaultAsync(cancellationToken);

        var cashier = await CashierAsync(ctx, refund.EmployeeId, cancellationToken);
        // When no extra row exists, the reason is omitted and the receipt is rendered as
        // non-training, matching how the refund query treats such refunds.
        var extra = await RefundExtra.LoadAsync(ctx, refund.Id, cancellationToken);

        var document = ReceiptRenderer.RenderRefund(
            refund,
            originalReceipt,
            _session.CurrentMerchant!,
            _session.CurrentLocation!,
            _session.CurrentTerminal!,
            cashier,
            storeText: _storeText?.Current,
            reasonCode: extra?.ReasonCode,
            isTraining: extra?.IsTrainingMode ?? false,
            storedValue: await StoredValuePayment.LoadForAsync(ctx, refund.Id.ToString(), cancellationToken),
            isReprint: true);

        var result = await _printer.PrintReceiptAsync(document, cancellationToken: cancellationToken);
        _audit?.Record("receipt.reprinted", _session.CurrentEmployee?.Id,
            receiptNumber: document.Header.ReceiptNumber, refundId: refund.Id);
        return new ReprintResult(result, $"Refund #{document.Header.ReceiptNumber}");
    }

    /// <summary>
    /// Returns true with a null problem when merchant, location and terminal are all set; callers
    /// read problem only when it returns false.
    /// </summary>
    private bool HasContext(out ReprintResult problem)
    {
        problem = _session.CurrentMerchant is null || _session.CurrentLocation is null || _session.CurrentTerminal is null
            ? ReprintResult.Nothing("Sign in to reprint receipts.")
            : null!;
        return problem is null;
    }

    private async Task<Employee> CashierAsync(ClientDbContext ctx, EmployeeId id, CancellationToken cancellationToken)
    {
        // Falls back to the signed-in employee when the recorded employee is not stored locally,
        // and throws only when neither is available.
        var cashier = await ctx.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
        return cashier ?? _session.CurrentEmployee
               ?? throw new InvalidOperationException("No cashier to print on the receipt.");
    }
}

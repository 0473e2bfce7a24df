/*
 * Turns the returned goods of an exchange into tender for the new sale. The credit wraps a refund
 * that arrives with no payments. AppliedTo and ExcessOver split its total against what the sale
 * owes. SettleAsync then writes that split as payment lines on both records and adds the refund,
 * its extras, stock movements, a queued upload and an audit entry to the given context. Nothing
 * here saves the context; every change waits in it for the caller to save.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// The merchandise side of an exchange <see cref="Refund"/>: the return the new sale gives back
/// to the customer, held to settle that sale rather than being paid out at once.
/// It carries the refund itself, the reason code and whether it was rung in training mode.
/// </summary>
public sealed class ExchangeCredit
{
    public ExchangeCredit(Refund refund, long originalReceiptNumber)
    {
        // Payments are rebuilt from the split in SettleAsync, so a refund that already carries
        // tender lines is refused up front.
        if (refund.Payments.Count > 0)
        {
            throw new ArgumentException("The exchange settles the refund's payments itself.", nameof(refund));
        }

        Refund = refund;
        OriginalReceiptNumber = originalReceiptNumber;
    }

    /// <summary>
    /// The return, rung as a refund. Its payments are written by <see cref="SettleAsync"/>.
    /// </summary>
    public Refund Refund { get; }

    /// <summary>Why the refund was rung.</summary>
    public string ReasonCode { get; init; }

    /// <summary>Whether it was rung in training mode.</summary>
    public bool IsTrainingMode { get; init; }

    /// <summary>The receipt number of the original sale the return was taken against.</summary>
    public long OriginalReceiptNumber { get; }

    /// <summary>The value of the credit — the refund's total.</summary>
    public Money Amount => Refund.Total;

    /// <summary>
    /// The part of it that settles <paramref name="saleTotal"/> — never more than the sale owes,
    /// and never negative.
    /// </summary>
    public Money AppliedTo(Money saleTotal) =>
        new(Math.Min(Amount.MinorUnits, Math.Max(0, saleTotal.MinorUnits)), Amount.Currency);

    /// <summary>
    /// What remains of the credit once <paramref name="saleTotal"/> is settled:
    /// zero while the sale takes the whole credit, the difference otherwise.
    /// </summary>
    public Money ExcessOver(Money saleTotal) => Amount - AppliedTo(saleTotal);

    /// <summary>
    /// Settles this credit against the sale it will be taken on: the applied part becomes an
    /// exchange line on the sale and on the refund, the excess a store-credit payment on the
    /// refund; the refund is registered with its stock movements, its own queued create and
    /// an audit entry.
    /// </summary>
    public async Task SettleAsync(
        Transaction sale, Money applied, ClientDbContext db, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // Clearing first means the refund's tender lines come only from this settlement.
        Refund.Payments.Clear();
        // The excess follows from the applied argument, not from a sale total: with a 50.00 credit
        // and 30.00 applied, 20.00 is left for store credit. When applied is the figure AppliedTo
        // gives, this equals ExcessOver.
        var excess = Amount - applied;

        // A zero applied part, as when the sale owes nothing, writes no exchange lines, and the
        // whole credit becomes store credit.
        if (applied.MinorUnits > 0)
        {
            // Each exchange line is recorded as Captured without any processor call. Its
            // ProcessorReference holds the other record's id, so the sale's line points at the
            // refund and the refund's line points at the sale.
            sale.Payments.Add(new TransactionPayment
            {
                Id = TransactionPaymentId.New(),
                TransactionId = sale.Id,
                TenderType = TenderType.Exchange,
                Amount = applied,
                Status = "Captured",
                ProcessorReference = Refund.Id.ToString(),
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = now,
            });

            Refund.Payments.Add(new RefundPayment
            {
                Id = RefundPaymentId.New(),
                RefundId = Refund.Id,
                TenderType = TenderType.Exchange,
                Amount = applied,
                Status = "Captured",
                ProcessorReference = sale.Id.ToString(),
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = now,
            });
        }

        // Store credit is written only for a positive remainder, so an exact match leaves the
        // refund with just its exchange line.
        if (excess.MinorUnits > 0)
        {
            Refund.Payments.Add(new RefundPayment
            {
                Id = RefundPaymentId.New(),
                RefundId = Refund.Id,
                TenderType = TenderType.StoreCredit,
                Amount = excess,
                Status = "Captured",
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = now,
            });
        }

        // The refund and its extra row are added, not saved, and stock is adjusted through the
        // same context.
        db.Refunds.Add(Refund);
        db.RefundExtras.Add(new RefundExtra { RefundId = Refund.Id, ReasonCode = ReasonCode, IsTrainingMode = IsTrainingMode });
        await LocalStock.ApplyRefundAsync(db, Refund, cancellationToken);

        // Queues the refund's own upload, keyed by the refund id's bytes and reusing the refund's
        // idempotency key rather than a fresh one. A NextAttemptAt of now makes it due at once,
        // and its sequence number is drawn through the same context.
        db.OutboxEntries.Add(new OutboxEntry
        {
            Id = SyncOutboxId.New(),
            EntityType = "Refund",
            EntityId = Refund.Id.Value.ToByteArray(),
            Operation = "Create",
            Endpoint = "/api/v1/refunds",
            Method = "POST",
            Payload = OutboxJson.Serialize(RefundSyncMapper.ToRequest(Refund, new RefundWireExtras(ReasonCode, IsTrainingMode, null))),
            IdempotencyKey = Refund.IdempotencyKey,
            Status = OutboxStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
            Priority = 0,
            SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(db, cancellationToken),
        });
        // Audit entry for the issued refund, with the same reason code and training flag that are
        // sent upstream.
        TillAuditLog.AddOnce(db, TillAuditLog.RefundIssuedEvent(Refund, ReasonCode, IsTrainingMode));
    }

    /// <summary>One-line summary for the settle row and the shopping clip.</summary>
    public string Describe() => $"Exchange credit from receipt #{ReceiptNumbers.Format(OriginalReceiptNumber)}";
}

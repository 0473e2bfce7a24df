/*
 * The till turns a server-side hold on a gift card or store credit into a recorded sale payment
 * and later reads it back for the receipt. A HeldTender is copied from a TenderHold. AddPayments
 * turns each held tender into a TransactionPayment on the sale plus a StoredValuePayment row that
 * shares the payment's id and uses the sale id as its owner. LoadForAsync reads those rows back by
 * owner so ReceiptNote can print the card mask and remaining balance. Explain maps the server's
 * refusals to messages a cashier can act on. AddPayments only adds to the context and the sale and
 * never saves.
 */
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// The tender the cashier armed, carried through the basket into the sale's payment.
/// `Sales/` is the only place the till knows a gift card from cash.
/// </summary>
public sealed record HeldTender(
    string HoldId,
    string Kind,
    string? GiftCardId,
    string? Last4,
    string CustomerId,
    long AmountMinor,
    long BalanceMinor,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// These kind strings are compared exactly, so a hold's Kind must match one character for
    /// character to be treated as that kind.
    /// </summary>
    public const string GiftCard = "GiftCard";
    public const string StoreCredit = "StoreCredit";

    public static HeldTender From(TenderHold hold) => new(
        hold.HoldId, hold.Kind, hold.GiftCardId, hold.Last4, hold.CustomerId,
        hold.AmountMinor, hold.BalanceMinor, hold.ExpiresAt);

    public bool IsGiftCard => Kind == GiftCard;
    /// <summary>
    /// Any kind other than GiftCard maps to StoreCredit.
    /// </summary>
    public TenderType TenderType => IsGiftCard ? TenderType.GiftCard : TenderType.StoreCredit;
    public Money Amount => Money.Usd(AmountMinor);
    /// <summary>
    /// The balance shown after this payment, for example 5000 held minus 1200 spent gives 3800. It
    /// goes negative if the amount exceeds the balance, and ReceiptNote prints such a value as
    /// zero.
    /// </summary>
    public long BalanceAfterMinor => BalanceMinor - AmountMinor;

    public string Label => IsGiftCard
        ? $"Gift card {GiftCardCodes.Mask(Last4)}"
        : "Store credit";
}

/// <summary>A held tender as the basket lists it.</summary>
public sealed record HeldTenderDisplay(string HoldId, string Label, string AmountText);

/// <summary>
/// What a stored-value payment is, beyond its amount: whether it is held (so voiding it
/// releases the balance rather than refunding it), which balance it came off, and the
/// receipt's read of that balance.
/// </summary>
public sealed class StoredValuePayment
{
    public required string PaymentId { get; init; }
    public required string OwnerId { get; init; }
    public required string Kind { get; init; }
    public string? HoldId { get; init; }
    public string? GiftCardId { get; init; }
    public string? Last4 { get; init; }
    public long? BalanceAfterMinor { get; init; }

    /// <summary>
    /// The stored-value facts recorded for the given owner, keyed by payment id.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, StoredValuePayment>> LoadForAsync(
        ClientDbContext db,
        string ownerId,
        CancellationToken cancellationToken = default)
    {
        // Rows come back untracked, so changing them and saving the context writes nothing.
        var rows = await db.StoredValuePayments
            .AsNoTracking()
            .Where(p => p.OwnerId == ownerId)
            .ToListAsync(cancellationToken);

        // PaymentId is the primary key, so no two rows for an owner share a key here.
        return rows.ToDictionary(p => p.PaymentId);
    }

    public string? ReceiptNote()
    {
        // Every kind other than GiftCard gets the store credit wording, and it gets no note at all
        // when no balance was recorded.
        if (Kind != HeldTender.GiftCard)
        {
            return BalanceAfterMinor is { } after
                ? $"Store credit left {Money.Usd(Math.Max(0, after))}"
                : null;
        }

        var card = $"Card {GiftCardCodes.Mask(Last4)}";
        // With a recorded balance the note names the masked card and the balance, clamped at zero.
        // Without one it names only the card.
        return BalanceAfterMinor is { } balance
            ? $"{card} · balance {Money.Usd(Math.Max(0, balance))}"
            : card;
    }
}

public sealed class StoredValuePaymentConfiguration : IEntityTypeConfiguration<StoredValuePayment>
{
    public void Configure(EntityTypeBuilder<StoredValuePayment> builder)
    {
        // The key is the sale payment's own id as a string, which gives one row per
        // TransactionPayment.
        builder.HasKey(p => p.PaymentId);
        builder.Property(p => p.PaymentId).HasMaxLength(40);
        builder.Property(p => p.OwnerId).HasMaxLength(40);
        builder.Property(p => p.Kind).HasMaxLength(16);
        builder.Property(p => p.HoldId).HasMaxLength(40);
        builder.Property(p => p.GiftCardId).HasMaxLength(40);
        builder.Property(p => p.Last4).HasMaxLength(4);
        // This index serves the OwnerId filter in LoadForAsync.
        builder.HasIndex(p => p.OwnerId);
    }
}

/// <summary>
/// The lookup and hold calls the Sales views make, with what the server refused each in
/// words a cashier can act on. Held server-side for the sale or return being counted.
/// </summary>
public static class StoredValueTenders
{
    public const string NotInTraining = "Gift cards and store credit aren't available in training.";

    /// <summary>
    /// One <see cref="StoredValuePayment"/> per hold, added to the sale and its day so
    /// voiding the sale releases those balances instead of refunding them.
    /// </summary>
    public static List<StoredValuePayment> AddPayments(
        Transaction sale,
        IReadOnlyList<HeldTender> holds,
        ClientDbContext db,
        DateTimeOffset now)
    {
        var recorded = new List<StoredValuePayment>();

        foreach (var hold in holds)
        {
            var payment = new TransactionPayment
            {
                Id = TransactionPaymentId.New(),
                TransactionId = sale.Id,
                TenderType = hold.TenderType,
                Amount = hold.Amount,
                Status = "Captured",
                GiftCardId = hold.GiftCardId is not null && GiftCardId.TryParse(hold.GiftCardId, out var card)
                    ? card
                    : null,
                IdempotencyKey = IdempotencyKey.New(),
                RecordedAt = now,
            };

            sale.Payments.Add(payment);

            // The receipt and void facts live in this separate row, joined to the payment by its
            // id and to the sale through OwnerId.
            var row = new StoredValuePayment
            {
                PaymentId = payment.Id.ToString(),
                OwnerId = sale.Id.ToString(),
                Kind = hold.Kind,
                HoldId = hold.HoldId,
                GiftCardId = hold.GiftCardId,
                Last4 = hold.Last4,
                BalanceAfterMinor = hold.BalanceAfterMinor,
            };

            db.StoredValuePayments.Add(row);
            recorded.Add(row);
        }

        return recorded;
    }

    /// <summary>
    /// The server's refusal from a payment call, in words a cashier can act on. Lives
    /// here rather than on the policy objects, so
    /// <c>GiftCardPaymentPolicy.Explain</c> and
    /// <c>StoreCreditPaymentPolicy.Explain</c> keep the same
    /// <c>Func&lt;TillApiResult&lt;T&gt;, string&gt;</c> shape their callers assign.
    /// </summary>
    public static string Explain<T>(TillApiResult<T> result, string what)
    {
        // No answer is checked first and gets its own wording, because the cashier can only switch
        // payment method.
        if (result is TillApiResult<T>.NoAnswer)
        {
            return $"Can't reach the server, so {what} can't be used right now. Take another payment.";
        }

        if (result is not TillApiResult<T>.Refused refused)
        {
            // Any result that is neither NoAnswer nor Refused yields an empty string.
            return string.Empty;
        }

        return refused.Error switch
        {
            "gift_card_not_found" => "No gift card has that number.",
            "invalid_gift_card_code" => "That isn't a gift card number (8 to 32 letters and digits).",
            "gift_card_inactive" => "That gift card has been deactivated.",
            "customer_not_found" => "This customer isn't on the server yet. Try again once the till has synced.",
            "subscription_inactive" => "The Belrorel subscription is inactive.",
            "insufficient_balance" => refused.AvailableMinor is { } available
                ? available > 0
                    ? $"Only {Money.Usd(available)} is available."
                    : "There's nothing left on it."
                : "The server refused it (insufficient_balance).",
            _ => $"The server refused it ({refused.Error ?? $"HTTP {refused.StatusCode}"}).",
        };
    }
}

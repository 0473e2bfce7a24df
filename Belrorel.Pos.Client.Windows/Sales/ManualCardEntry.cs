/*
 * Records which employee approved each hand-keyed card payment and reads those approvals back per
 * transaction. Rows are keyed by payment id and indexed by transaction id, so LoadForAsync fetches
 * one sale's rows without tracking and turns them into a payment-to-approver lookup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

public sealed class ManualCardEntry
{
    public required TransactionPaymentId TransactionPaymentId { get; init; }
    public required TransactionId TransactionId { get; init; }
    public required EmployeeId ApprovedByEmployeeId { get; init; }

    public static async Task<IReadOnlyDictionary<TransactionPaymentId, EmployeeId>> LoadForAsync(
        ClientDbContext context,
        TransactionId transactionId,
        CancellationToken cancellationToken
    )
    {
        var entries = await context
            .ManualCardEntries.AsNoTracking()
            .Where(e => e.TransactionId == transactionId)
            .ToListAsync(cancellationToken);
        // ToDictionary throws on a repeated key, but the primary key on TransactionPaymentId
        // allows only one row per payment; a sale with no manual entries gives an empty
        // dictionary.
        return entries.ToDictionary(e => e.TransactionPaymentId, e => e.ApprovedByEmployeeId);
    }
}

public sealed class ManualCardEntryConfiguration : IEntityTypeConfiguration<ManualCardEntry>
{
    public void Configure(EntityTypeBuilder<ManualCardEntry> builder)
    {
        builder.HasKey(e => e.TransactionPaymentId);
        builder.HasIndex(e => e.TransactionId);
    }
}

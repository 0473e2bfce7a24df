/*
 * Declares the cancellable async call that submits a refund sync request and returns its result.
 */
using Belrorel.Pos.Contracts.Sync;

namespace Belrorel.Pos.Client.Windows.Refunds;

/// <summary>Client contract for submitting refunds.</summary>
public interface IRefundsApiClient
{
    Task<RefundSubmitResult> SubmitAsync(RefundSyncRequest request, CancellationToken cancellationToken);
}

using Belrorel.Pos.Contracts.Sync;

namespace Belrorel.Pos.Client.Windows.Refunds;

/// <summary>Server's say about one refund POST, reduced to a closed shape the ViewModel matches on.</summary>
public abstract record RefundSubmitResult
{
    /// <summary>Success status with a response body.</summary>
    public sealed record Recorded(RefundSyncResponse Response) : RefundSubmitResult;

    /// <summary>The server refused the refund, with its error code (if any) and a reason text.
    /// Retrying won't help.</summary>
    public sealed record Rejected(int StatusCode, string? Code, string Message) : RefundSubmitResult;

    /// <summary>Transport failure, empty answer, 5xx or timeout without an error code, or a request
    /// still in progress — the server may or may not have written the row.</summary>
    public sealed record Unknown(string Message) : RefundSubmitResult;
}

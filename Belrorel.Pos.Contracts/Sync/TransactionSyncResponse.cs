namespace Belrorel.Pos.Contracts.Sync;

/// <summary>
/// 200 OK body returned by <c>POST /api/v1/transactions</c>.
/// <see cref="Id"/> echoes the request's id so a client can
/// confirm which of several pending syncs landed; the server's
/// authoritative <see cref="ReceiptNumber"/> and
/// <see cref="ServerRecordedAt"/> let the client surface the
/// final receipt header without re-querying.
/// </summary>
public sealed record TransactionSyncResponse
{
    /// <summary>
    /// UUIDv7 echo of the request's <see cref="TransactionSyncRequest.Id"/>.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Server's <c>MIN(Id) - 1</c> stamp within the calling
    /// device's 1M block. Negative.
    /// </summary>
    public required long ReceiptNumber { get; init; }

    /// <summary>
    /// Server's authoritative UTC ingest stamp. Authoritative for
    /// the conflict-resolution rule.
    /// </summary>
    public required DateTimeOffset ServerRecordedAt { get; init; }
}

/*
 * Stores one sync-push operation's idempotency key with the endpoint and a hash of its request.
 * After processing ends, it also holds the status code, body and headers to send back on replay. A
 * row starts pending with ResponseStatusCode at 0, and its response fields are filled in
 * afterwards; IsPending reads that state back. Endpoint and RequestHash are fixed at construction,
 * so a later request with the same key is judged against the first one's values.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Domain.Sync;

/// <summary>
/// Doc 3A §3.15: sync-push per-operation dedup. Replay returns the stored response
/// verbatim; same key + different body is HTTP 409. FINANCIAL; nondurable; purged on expires_at.
/// Uses the enveloped idempotency_keys table — some other keyed tables (sync_conflicts.key,
/// train_session_keys.key, exchange_rates.effective_at) are bare uuid PKs with no dedup
/// semantics (doc 3A §7 treats them as plain PKs).
/// </summary>
public class SyncIdempotencyRecord
{
    /// <summary>
    /// Real HTTP status codes run from 100 to 599, so 0 can't be mistaken for a stored response. It
    /// is also the int default, so a row built without setting ResponseStatusCode starts out
    /// pending.
    /// </summary>
    public const int PendingStatusCode = 0;

    /// <summary>Device-generated uuid_v7 — single PK column, no envelope (doc 3A §3.15 table is the canonical testid set).</summary>
    public required IdempotencyKey Key { get; init; }
    public MerchantId? MerchantId { get; set; }
    /// <summary>Which push endpoint the op targeted (doc 6 §1: ever-growing path list).</summary>
    public required string Endpoint { get; init; }
    /// <summary>sha256 of the canonicalized operation payload — the replay-vs-409 discriminator.</summary>
    public required string RequestHash { get; init; }
    /// <summary>0 = pending (claimed, processing) — 'pending': got this key, processing, no result yet.</summary>
    public int ResponseStatusCode { get; set; }
    /// <summary>
    /// Null until a response has been stored; while the row is pending only the key, endpoint and
    /// hash mean anything.
    /// </summary>
    public string? ResponseBody { get; set; }
    /// <summary>Captured headers to replay alongside the body (e.g. X-Correlation-Id) — doc 3A §5 nonnegotiable.</summary>
    public string? ResponseHeadersJson { get; set; }

    public required DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Settable, unlike CreatedAt, so the purge time can be moved after the row is created.
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// True while the row is the batch claim for a still-in-flight push (doc 3A §3.15
    /// 'pending = claimed, processing'). Exposed as a query helper only — the 0 =
    /// PendingStatusCode sentinel stays confined to this entity and its write path.
    /// </summary>
    public bool IsPending => ResponseStatusCode == PendingStatusCode;
}

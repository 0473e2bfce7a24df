/*
 * Describes the extra row stored for one refund, holding its reason code and training-mode flag.
 * LoadAsync reads that row back by refund id without change tracking, so the returned object is
 * not tracked by the context.
 */
using System.Linq.Expressions;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Primitives.Ids;

using Microsoft.EntityFrameworkCore;

namespace Belrorel.Pos.Client.Windows.Refunds;

/// <summary>
/// Per-refund extras kept beside the refund, one row per refund.
/// </summary>
public sealed class RefundExtra
{
    /// <summary>
    /// One-to-one with <c>Refund</c>; keyed on <c>RefundId</c>.
    /// </summary>
    public required RefundId RefundId { get; init; }

    /// <summary>
    /// The refund's reason code, if any.
    /// </summary>
    public string? ReasonCode { get; init; }

    /// <summary>
    /// Whether the refund was rung up in training mode.
    /// </summary>
    public bool IsTrainingMode { get; init; }

    /// <summary>
    /// Loads a refund's extras, or <c>null</c> when it has none.
    /// </summary>
    public static async Task<RefundExtra?> LoadAsync(
        ClientDbContext db, RefundId id, CancellationToken cancellationToken = default)
    {
        // A refund with no stored extras yields null rather than an error, and the cancellation
        // token is passed through to the query.
        return await db.RefundExtras.AsNoTracking()
            .FirstOrDefaultAsync(e => e.RefundId == id, cancellationToken);
    }
}

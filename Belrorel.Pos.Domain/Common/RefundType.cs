/*
 * Whether a refund is tied to an original transaction, numbered from 1.
 */
namespace Belrorel.Pos.Domain.Common;

public enum RefundType
{
    /// <summary>Linked to an original Transaction. The default and preferred path.</summary>
    Receipted = 1,
    /// <summary>No original Transaction. Manager override only.</summary>
    Blind = 2,
}

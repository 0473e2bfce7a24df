/*
 * A transaction is either Completed or Voided, and the enum has no zero member.
 */
namespace Belrorel.Pos.Domain.Common;

public enum TransactionStatus
{
    Completed = 1,
    Voided = 2,
}

/*
 * Whether a printed receipt is for a sale or a refund.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Kind of receipt.</summary>
public enum ReceiptKind
{
    Sale,
    Refund,
}

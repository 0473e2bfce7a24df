/*
 * Receipt layout detail levels, listed from compact through standard to detailed.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Receipt layout detail level.</summary>
public enum ReceiptTemplate
{
    Compact,
    Standard,
    Detailed,
}

/*
 * Receipt paper widths whose integer values are the width in millimetres, so a cast gives 80 or
 * 58.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Receipt paper width in millimetres.</summary>
public enum PaperWidth
{
    Mm80 = 80,
    Mm58 = 58,
}

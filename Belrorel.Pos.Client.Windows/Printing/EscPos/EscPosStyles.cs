/*
 * Named values for the builder's style and alignment arguments, as the report and test-page
 * formatters write them: a size, an emphasis and an alignment, each the ESC/POS byte from
 * EscPosCommands.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>Character sizes for <see cref="EscPosBuilder.Text"/>.</summary>
internal static class EscPosSize
{
    public const byte DoubleBoth = EscPosCommands.StyleDouble;
}

/// <summary>Emphasis for <see cref="EscPosBuilder.Text"/> and <see cref="EscPosBuilder.TwoColumn"/>.</summary>
internal static class EscPosEmphasis
{
    public const byte Bold = EscPosCommands.StyleEmphasized;
}

/// <summary>Justification for <see cref="EscPosBuilder.Align"/>.</summary>
internal static class EscPosAlign
{
    public const byte Right = EscPosCommands.AlignRight;
}

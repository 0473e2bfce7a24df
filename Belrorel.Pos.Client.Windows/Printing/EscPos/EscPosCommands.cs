/*
 * Supplies the ESC/POS bytes the builder writes: named control bytes and option values, two fixed
 * commands as shared arrays, and small factories that return a new array on each call with the
 * parameter in place. DrawerKick also checks its pin, throwing for anything but 2 or 5.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

using System;

/// <summary>The handful of ESC/POS commands a ticket needs — initialise, style, align, feed, cut, kick the drawer.</summary>
/// <remarks>
/// These are the common ESC/POS command bytes that Epson- and Star-compatible printers understand, and only the
/// ones the till sends.
/// </remarks>
internal static class EscPosCommands
{
    /// <summary>
    /// Control bytes that begin each command; LF on its own prints the buffered line and feeds one
    /// line.
    /// </summary>
    public const byte ESC = 0x1B;
    public const byte GS = 0x1D;
    public const byte DLE = 0x10;
    public const byte EOT = 0x04;
    public const byte LF = 0x0A;

    /// <summary>
    /// The drawer pulse times for ESC p, in 2 ms units: 50 ms on, 500 ms off.
    /// </summary>
    public const byte DrawerPulseOn = 25;
    /// <summary>
    /// Both pulse times fit in a byte, and DrawerKick sends them unchanged as t1 and t2 for either
    /// pin.
    /// </summary>
    public const byte DrawerPulseOff = 250;

    /// <summary>The n of DLE EOT n: which status the printer reports.</summary>
    public const byte StatusPrinter = 1;
    /// <summary>
    /// Passed as the n of StatusRequest; each value selects a different status byte.
    /// </summary>
    public const byte StatusOfflineCause = 2;
    public const byte StatusErrorCause = 3;
    public const byte StatusPaper = 4;

    /// <summary>
    /// ESC ! <em>n</em> print modes: 8 is emphasized, and 16/32/48 double height, width and both. A ticket uses
    /// <see cref="StyleNormal"/> for an ordinary line, <see cref="StyleDouble"/> for the shop name and
    /// <see cref="StyleEmphasized"/> for totals.
    /// </summary>
    public const byte StyleNormal = 0x00;
    /// <summary>
    /// Style values are bits and can be combined; EscPosBuilder checks the 0x20 bit to halve the
    /// wrap width.
    /// </summary>
    public const byte StyleEmphasized = 0x08;
    public const byte StyleDoubleHeight = 0x10;
    public const byte StyleDoubleWidth = 0x20;
    /// <summary>
    /// StyleDouble is StyleDoubleHeight | StyleDoubleWidth, 0x10 + 0x20.
    /// </summary>
    public const byte StyleDouble = 0x30;

    /// <summary>
    /// The n of ESC a: left, centre or right justification for the lines that follow.
    /// </summary>
    public const byte AlignLeft = 0;
    public const byte AlignCenter = 1;
    public const byte AlignRight = 2;

    /// <summary>ESC @ — wipes the printer's mode to its power-on state, so a template left in bold doesn't bleed into the next ticket.</summary>
    public static readonly byte[] Initialize = { ESC, (byte)'@' };

    /// <summary>GS V 1 — a partial cut.</summary>
    public static readonly byte[] PartialCut = { GS, (byte)'V', 1 };

    /// <summary>ESC a n.</summary>
    public static byte[] Align(byte n) => new byte[] { ESC, (byte)'a', n };

    /// <summary>ESC ! n.</summary>
    public static byte[] FontStyle(byte n) => new byte[] { ESC, (byte)'!', n };

    /// <summary>
    /// ESC p m t1 t2 — "Generates pulse". m = 0 goes out the drawer's pin 2 connector, m = 1 pin 5; the on and off
    /// pulse times are given in 2 ms units, so 25 and 250 are 50 ms on / 500 ms off.
    /// </summary>
    public static byte[] DrawerKick(int pin) => pin switch
    {
        2 => new byte[] { ESC, (byte)'p', 0, DrawerPulseOn, DrawerPulseOff },
        5 => new byte[] { ESC, (byte)'p', 1, DrawerPulseOn, DrawerPulseOff },
        _ => throw new ArgumentOutOfRangeException(nameof(pin), pin, "The drawer is on pin 2 or pin 5."),
    };

    /// <summary>
    /// DLE EOT n — asks the printer for one status byte.
    /// </summary>
    public static byte[] StatusRequest(byte n) => new byte[] { DLE, EOT, n };
}

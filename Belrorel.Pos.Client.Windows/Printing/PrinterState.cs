/*
 * Receipt printer statuses, covering not set up, unknown, online, and paper, cover or offline
 * conditions.
 */
namespace Belrorel.Pos.Client.Windows.Printing;

/// <summary>Receipt printer status.</summary>
public enum PrinterState
{
    NotSetUp,
    Unknown,
    Online,
    PaperLow,
    NoPaper,
    CoverOpen,
    Offline,
}

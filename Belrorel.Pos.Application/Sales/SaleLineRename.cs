/*
 * Records a line's name before the rename and who approved it. Clean is the single check a new
 * name must pass before use.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

/// <summary>An ad-hoc line renamed from its gift-card placeholder at the till — printed on the receipt, shown on the
/// fulfilment queue. The server re-validates the name (length / no control characters) before it lands on the line.</summary>
public sealed record SaleLineRename(string OriginalName, EmployeeId? ApprovedByEmployeeId)
{
    public const int MaxNameLength = 100;
    public const int MaxOriginalNameLength = 200;

    /// <summary>Trims the name and checks it's non-blank, within <see cref="MaxNameLength"/>, and control-character-free;
    /// returns the cleaned name or <c>null</c> when it fails the bar.</summary>
    public static string? Clean(string? name)
    {
        var trimmed = name?.Trim();
        // Null and whitespace-only input both trim to empty and return null. Length is measured
        // after trimming, so surrounding spaces don't count toward the 100.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxNameLength) return null;
        // A control character anywhere, even a tab or newline mid-name, rejects the whole name
        // rather than being stripped.
        if (trimmed.Any(char.IsControl)) return null;
        return trimmed;
    }
}

/*
 * Holds the fixed set of refund reasons and turns a chosen code plus optional text into a receipt
 * line or a completeness check. Both look a reason up by exact, case-sensitive code, so a null or
 * unknown code matches nothing.
 */
namespace Belrorel.Pos.Client.Windows.Refunds;

public sealed record RefundReasonOption(string Code, string Label, bool NeedsText);

/// <summary>
/// The controlled reasons a refund is given. Records store the code with an
/// optional free-text detail; this catalog shapes the receipt line and the
/// “Other” validation.
/// </summary>
public static class RefundReasons
{
    public const string Other = "other";

    public static readonly IReadOnlyList<RefundReasonOption> All =
        new[]
        {
            new RefundReasonOption("defective", "Defective", false),
            new RefundReasonOption("damaged", "Damaged", false),
            new RefundReasonOption("wrong_item", "Wrong item", false),
            new RefundReasonOption("changed_mind", "Changed mind", false),
            new RefundReasonOption("pricing_error", "Charged the wrong price", false),
            new RefundReasonOption(Other, "Other", true),
        };

    public static RefundReasonOption? Find(string? code) =>
        All.FirstOrDefault(r => r.Code == code);

    /// <summary>
    /// The reason line shown on the receipt and stored on the refund:
    /// "Label" or "Label — detail" / "Other: detail".
    /// </summary>
    public static string? Describe(string? code, string? text)
    {
        var option = Find(code);
        // Whitespace-only text counts as no detail. With an unknown code, the trimmed detail alone
        // is returned, or null when there is none.
        var detail = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (option is null)
            return detail;
        // For example, "other" with " box torn " gives "Other: box torn", while "damaged" with the
        // same text gives "Damaged — box torn".
        if (option.Code == Other)
            return detail is null ? option.Label : $"{option.Label}: {detail}";
        return detail is null ? option.Label : $"{option.Label} — {detail}";
    }

    public static bool IsComplete(string? code, string? text)
    {
        var option = Find(code);
        // Only "other" sets NeedsText, so it alone requires non-blank text, and any unknown code
        // is never complete.
        return option is not null && (!option.NeedsText || !string.IsNullOrWhiteSpace(text));
    }
}

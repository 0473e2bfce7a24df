/*
 * Defines the fixed set of audit type strings, a lookup holding all of them, and the single rule
 * for which type may omit the acting employee.
 */
namespace Belrorel.Pos.Client.Windows.Audit;

/// <summary>
/// Audit <c>type</c> literals the client records and syncs to the server.
/// </summary>
public static class AuditEventTypes
{
    public const string LineVoided = "line.voided";
    public const string SaleVoided = "sale.voided";
    public const string DrawerNoSale = "drawer.no_sale";
    public const string DrawerOpened = "drawer.opened";
    public const string PriceOverridden = "price.overridden";
    public const string DiscountApplied = "discount.applied";
    public const string ReceiptReprinted = "receipt.reprinted";
    public const string CardManualResult = "card.manual_result";
    public const string StaffSignedIn = "staff.signed_in";
    public const string StaffSignedOut = "staff.signed_out";
    /// <summary>
    /// The only type that EmployeeOptional accepts as having no employee.
    /// </summary>
    public const string StaffPinFailed = "staff.pin_failed";
    public const string TrainingStarted = "training.started";
    public const string TrainingEnded = "training.ended";
    public const string RefundIssued = "refund.issued";
    public const string ShiftVariance = "shift.variance";

    /// <summary>Pin-failed rows legitimately carry no employee (unmatched PIN).</summary>
    public static bool EmployeeOptional(string? type) => type == StaffPinFailed;

    /// <summary>
    /// Membership uses ordinal, case-sensitive comparison, so a type must match a constant exactly;
    /// for example "Line.Voided" is not a member. A new constant has to be added to this list as
    /// well, or membership checks will miss it.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        new[]
        {
            LineVoided, SaleVoided, DrawerNoSale, DrawerOpened, PriceOverridden,
            DiscountApplied, ReceiptReprinted, CardManualResult, StaffSignedIn, StaffSignedOut,
            StaffPinFailed,
            TrainingStarted, TrainingEnded, RefundIssued, ShiftVariance,
        },
        StringComparer.Ordinal);
}

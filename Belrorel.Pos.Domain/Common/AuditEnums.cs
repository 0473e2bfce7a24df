/*
 * Audit severity rises with its value, from Info 0 to Critical 2. Event categories start at 1.
 */
namespace Belrorel.Pos.Domain.Common;

public enum AuditSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2,
}

public enum AuditEventCategory
{
    Auth = 1,
    Sale = 2,
    Payment = 3,
    Refund = 4,
    Cash = 5,
    Shift = 6,
    Customer = 7,
    Catalog = 8,
    Config = 9,
    Sync = 10,
    Hardware = 11,
}

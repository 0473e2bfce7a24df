using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

/// <summary>A line-level price override — the mobile client decides allow/deny and, when allowed, sends the original price
/// for the audit trail.</summary>
public sealed record SalePriceOverride(Money OriginalUnitPrice, string? Reason, EmployeeId? ApprovedByEmployeeId);

/*
 * Maps an employee's role and optional stored allowance to a cash-refund limit. It also answers
 * yes or no on whether a role may approve, or act without approval on, refunds, discounts,
 * no-sales, price overrides and manual card results. Every member is a stateless static function,
 * so callers may use any of them in any order, passing either an Employee or its role and stored
 * limit.
 */
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Application.Identity;

/// <summary>
/// Role-based authorization policy for approvals. This is policy, not enforcement by itself:
/// callers use these predicates to decide whether an approval is needed and who may give it.
///
/// Tiers:
///  - Manager / owner          : may approve and may act without approval.
///  - Everyone else            : needs a supervisor sign-off for the guarded actions.
/// </summary>
public static class EmployeePolicies
{
	/// <summary>Default cash-refund allowance for a cashier when none is granted explicitly.</summary>
	public const long DefaultCashierRefundLimitMinorUnits = 5_000;

	/// <summary>
	/// Per-employee cash-refund allowance; null means unlimited. An employee's explicit
	/// <see cref="Employee.RefundLimitMinorUnits"/> always wins — zero means refunds are refused outright; when
	/// none is stored, cashiers and stock clerks default to <see cref="DefaultCashierRefundLimitMinorUnits"/>
	/// and every other role is unlimited.
	/// </summary>
	public static long? GetRefundLimitMinorUnits(Employee employee)
		=> GetRefundLimitMinorUnits(employee.Role, employee.RefundLimitMinorUnits);

	/// <summary>
	/// Core of <see cref="GetRefundLimitMinorUnits(Employee)"/>: an explicit limit wins (zero refunds nothing);
	/// otherwise cashiers and stock clerks get the default allowance and every other role is unlimited.
	/// </summary>
	public static long? GetRefundLimitMinorUnits(EmployeeRole role, long? explicitLimitMinorUnits)
	{
		// A stored value, zero included, returns before the role is looked at. So a manager
		// stored at 2_000 is capped at 2_000 rather than unlimited.
		if (explicitLimitMinorUnits is { } explicitLimit) return explicitLimit;
		// With no stored value, Cashier and StockClerk get 5_000 minor units. Manager and
		// every other role fall to null, which means no cap.
		return role switch
		{
			EmployeeRole.Manager => null,
			EmployeeRole.Cashier or EmployeeRole.StockClerk => DefaultCashierRefundLimitMinorUnits,
			_ => null,
		};
	}

	/// <summary>
	/// Each predicate in this class accepts exactly Manager and Owner. So any role that may
	/// approve an action may also perform it without approval.
	/// </summary>
	public static bool CanApproveRefundOverride(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	public static bool CanDiscountWithoutApproval(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	public static bool CanApproveDiscount(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	public static bool CanNoSaleWithoutApproval(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	public static bool CanApproveNoSale(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	/// <summary>The manual-POS confirm/reject-card-result override.</summary>
	public static bool CanApproveManualCardResult(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	/// <summary>
	/// The approve and without-approval predicates come in pairs with identical role checks, and
	/// they must be edited together to keep those two answers aligned.
	/// </summary>
	public static bool CanOverridePriceWithoutApproval(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;

	public static bool CanApprovePriceOverride(EmployeeRole role) => role is EmployeeRole.Manager or EmployeeRole.Owner;
}

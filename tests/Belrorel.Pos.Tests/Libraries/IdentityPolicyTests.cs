/*
 * Checks the identity rules in Application: a hashed PIN verifies only its own PIN, each hash gets
 * its own salt, and a malformed salt fails verification without throwing. It also checks that
 * PinPolicy reports one message per broken rule, and that every approval gate opens only for
 * managers and owners.
 */
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Domain.Common;

namespace Belrorel.Pos.Tests.Libraries;

// PIN hash and verify, PIN policy, role policies.
public class IdentityPolicyTests
{
    [Fact]
    public void Pin_hash_verifies_only_its_own_pin_and_salts_every_hash()
    {
        var (hash, salt) = PinHasher.Hash("4826");
        Assert.True(PinHasher.Verify("4826", hash, salt));
        Assert.False(PinHasher.Verify("4827", hash, salt));
        Assert.NotEqual(hash, PinHasher.Hash("4826").Hash);
        // A salt that is not valid base64 makes Verify return false rather than throw.
        Assert.False(PinHasher.Verify("4826", hash, "not base64!"));
    }

    [Theory]
    [InlineData("4826", null)]
    [InlineData("7890", null)] // no wraparound from 9 to 0
    [InlineData("12a4", "PIN must be 4-6 digits.")]
    [InlineData("0000", "PIN must not repeat a single digit.")]
    [InlineData("654", "PIN must be 4-6 digits.")]
    [InlineData("4321", "PIN must not be a sequence of consecutive digits.")]
    [InlineData("2580", "PIN is too common; choose a less predictable one.")]
    public void Pin_policy_names_the_first_rule_a_pin_breaks(string pin, string? expected)
        => Assert.Equal(expected, PinPolicy.Validate(pin));

    /// <summary>
    /// Every role is checked against every approval gate: each gate must be true exactly for
    /// Manager and Owner.
    /// </summary>
    [Fact]
    public void Only_managers_and_owners_approve_and_cashiers_and_clerks_get_the_default_refund_limit()
    {
        Func<EmployeeRole, bool>[] approvals =
        [
            EmployeePolicies.CanApproveRefundOverride, EmployeePolicies.CanDiscountWithoutApproval,
            EmployeePolicies.CanApproveDiscount, EmployeePolicies.CanNoSaleWithoutApproval,
            EmployeePolicies.CanApproveNoSale, EmployeePolicies.CanApproveManualCardResult,
            EmployeePolicies.CanOverridePriceWithoutApproval, EmployeePolicies.CanApprovePriceOverride,
        ];
        foreach (var role in Enum.GetValues<EmployeeRole>())
        {
            var senior = role is EmployeeRole.Manager or EmployeeRole.Owner;
            Assert.All(approvals, may => Assert.Equal(senior, may(role)));
            // With no stored limit, cashiers and stock clerks get 5,000 minor units and every
            // other role gets no limit (null).
            long? limit = role is EmployeeRole.Cashier or EmployeeRole.StockClerk ? 5_000 : null;
            Assert.Equal(limit, EmployeePolicies.GetRefundLimitMinorUnits(role, null));
        }
        // A stored limit wins over the role, zero included.
        Assert.Equal(0, EmployeePolicies.GetRefundLimitMinorUnits(EmployeeRole.Manager, 0));
    }
}

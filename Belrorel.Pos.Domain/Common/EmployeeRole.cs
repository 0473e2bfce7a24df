/*
 * Employee roles. Owner is 0, so it is also this enum's default value.
 */
namespace Belrorel.Pos.Domain.Common;

public enum EmployeeRole
{
    Owner = 0,
    Manager = 1,
    ShiftLead = 2,
    Cashier = 3,
    StockClerk = 4,
}

/*
 * Holds fixed demo identifiers that are the same in every run and process, unlike values from
 * New().
 */
using Ulid = System.Ulid;

namespace Belrorel.Pos.Primitives.Ids;

public static class WellKnownIds
{
    /// <summary>
    /// Each value is parsed once, when the class is first used, and then shared as a read-only
    /// static.
    /// </summary>
    public static readonly MerchantId DemoMerchant = new(Ulid.Parse("00000000000000000000000DEM"));
    public static readonly LocationId DemoLocation = new(Ulid.Parse("0000000000000000000000KAFE"));
    public static readonly TerminalId DemoTerminal = new(Ulid.Parse("0000000000000000000000TERM"));
    /// <summary>
    /// The three TerminalId values are different, so each demo terminal has its own identity.
    /// </summary>
    public static readonly TerminalId DemoWindowsTerminal = new(Ulid.Parse("000000000000000000000TRM02"));
    public static readonly TerminalId DemoIosTerminal = new(Ulid.Parse("000000000000000000000TRM03"));
    public static readonly EmployeeId DemoOwner = new(Ulid.Parse("0000000000000000000000ADMN"));
    public static readonly EmployeeId DemoCashier = new(Ulid.Parse("00000000000000000000000CSH"));
}

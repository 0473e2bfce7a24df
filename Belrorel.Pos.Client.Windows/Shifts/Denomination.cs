/*
 * Describes a note or coin by kind and value in minor units and turns it into a button label.
 */
namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// The button vocabulary for counting cash: a kind (note/coin) and a value
/// in minor units. Shared by the drawer screen and the shift flows.
/// </summary>
public sealed record Denomination(string Kind, long ValueMinor)
{
    public const string Note = "note";
    public const string Coin = "coin";

    /// <summary>
    /// Values under 100 show as cents, e.g. 50 → "50¢ coin"; larger ones show dollars with up to
    /// two decimals, e.g. 2000 → "$20 note", 250 → "$2.5 coin".
    /// </summary>
    public string Label => ValueMinor < 100
        ? $"{ValueMinor}¢ {Kind}"
        : $"${ValueMinor / 100m:0.##} {Kind}";
}

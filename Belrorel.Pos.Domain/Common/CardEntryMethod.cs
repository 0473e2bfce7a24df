/*
 * How a card was presented. Unknown is 0, so it is the default value.
 */
namespace Belrorel.Pos.Domain.Common;

public enum CardEntryMethod
{
    Unknown = 0,
    Contactless = 1,
    Chip = 2,
    Swipe = 3,
    Keyed = 4,
}

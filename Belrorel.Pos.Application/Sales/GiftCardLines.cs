/*
 * Holds fixed constants for the gift-card item: its name, SKU, per-line load cap and ids. The ids
 * are parsed from constant Ulid text, so every deployment and every offline till derives identical
 * ids without contacting the server.
 */
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

/// <summary>
/// The well-known, seeded gift-card service item: a normal-tax sale line with physical fulfilment whose
/// original name is the placeholder the till renames to the card code at the till. The ids are fixed, identical on every fresh
/// deployment, so a terminal offline at the time can still sell a card line without asking the server which product to use —
/// the server sees the synced line and finds this same product already in its catalog. Matched by ID, not by name/SKU.
/// </summary>
public static class GiftCardLines
{
    public const string ProductName = "Gift card";
    public const string Sku = "GIFT-CARD";
    /// <summary>The most a single ad-hoc gift-card line can be worth, in minor units — the same cap as the
    /// dedicated top-up, so a card can't be loaded any higher than a top-up could have loaded it.</summary>
    public const long MaxLoadMinor = 200_000;

    /// <summary>
    /// Both ids are parsed once, when the class is first used. They come from the same text, so the
    /// product and variant ids wrap equal Ulid values in different id types.
    /// </summary>
    public static readonly ProductId ProductId = new(Ulid.Parse("00000000000000000000GFTCRD"));
    public static readonly ProductVariantId VariantId = new(Ulid.Parse("00000000000000000000GFTCRD"));
}

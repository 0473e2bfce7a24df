/*
 * Holds a fixed table of note and coin values for each known currency, with all values in minor
 * units. The drawer view reads its rows from For. The counts that come back from the drawer view
 * are checked by AreValid, totalled by Total, saved as JSON by Serialize and read back by Parse.
 * ForReport turns counts into Z-report lines. All of these are stateless: the one dictionary is
 * built once and never changed, so every call with the same currency returns the same list
 * instance.
 */
using Belrorel.Pos.Application.Shifts;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Client.Windows.Sync;
using System.Text.Json;

namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// The physical cash <see cref="Denomination">denominations</see>, kept per currency: the drawer
/// view lays one row out per entry, the open/close flow serializes the counts the cashier reads
/// off them, and the Z-report ticket prints the breakdown back. The table covers US and Canadian
/// dollars, euros and pounds sterling; a currency nobody taught the table gets no denomination
/// rows rather than guessed values.
/// </summary>
public static class Denominations
{
    /// <summary>
    /// The key comparer ignores case, so "usd" and "USD" find the same table. Inside each list the
    /// values run biggest first, notes before coins, and that order becomes the row order on the
    /// drawer view.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<Denomination>> ByCurrency =
        new Dictionary<string, IReadOnlyList<Denomination>>(StringComparer.OrdinalIgnoreCase)
        {
            // USD: seven notes, six coins. Values in cents.
            ["USD"] = Of(
                notes: [10_000, 5_000, 2_000, 1_000, 500, 200, 100],
                coins: [100, 50, 25, 10, 5, 1]),

            // CAD: the five note faces in circulation; the loonie and the toonie ride in the coin
            // rows. Values in cents.
            ["CAD"] = Of(
                notes: [10_000, 5_000, 2_000, 1_000, 500],
                coins: [200, 100, 25, 10, 5]),

            // EUR: seven notes and eight coins. Values in cents. The cent coin stays legal tender,
            // so it rides this table like any other coin rather than being special-cased away.
            ["EUR"] = Of(
                notes: [50_000, 20_000, 10_000, 5_000, 2_000, 1_000, 500],
                coins: [200, 100, 50, 20, 10, 5, 2, 1]),

            // GBP: four notes and eight coins. Values in pence.
            ["GBP"] = Of(
                notes: [5_000, 2_000, 1_000, 500],
                coins: [200, 100, 50, 20, 10, 5, 2, 1]),
        };

    /// <summary>
    /// The drawer view's count bucket. A count is a cashier typing into a text box, so the cap is not
    /// physics but a guard: 100,000 bills of any value is already far past any till, and the cap keeps a
    /// stray paste ("0 109 478 026 512 …") out of a change figure the ticket then prints.
    /// </summary>
    public const int MaxCount = 100_000;

    /// <summary>
    /// The denominations the drawer view lays one row out for, biggest first (notes, then
    /// coins): the table for <paramref name="currency"/>. A till running a currency this client has
    /// no physical table for gets back an empty list — no denomination rows — rather than silently
    /// wrong values.
    /// </summary>
    public static IReadOnlyList<Denomination> For(string currency) =>
        ByCurrency.TryGetValue(currency, out var list) ? list : [];

    /// <summary>
    /// Cash Σ (value × count) in minor units.
    /// </summary>
    public static long Total(IEnumerable<DenominationCountDto> counts) => counts.Sum(c => c.ValueMinor * c.Count);

    /// <summary>
    /// Whether <paramref name="counts"/> is a recognizable cash breakdown for
    /// <paramref name="currency"/>: every kind and value is one of that currency's
    /// <see cref="For">denominations</see>, no kind+value repeats, and every count is
    /// 0..<see cref="MaxCount"/>. A currency with no table accepts only an empty breakdown.
    /// </summary>
    public static bool AreValid(string currency, IReadOnlyList<DenominationCountDto> counts)
    {
        // The allowed set is empty for a currency with no table, so any entry fails and only an
        // empty list passes.
        var allowed = For(currency).ToHashSet();
        // This set records each kind and value pair already accepted. For a pair that is already
        // present, Add returns false, and that repeat makes the whole check fail.
        var seen = new HashSet<Denomination>();
        // All stops at the first failing entry and returns true for an empty list. For example,
        // for USD the list note/2000×3 then coin/25×40 passes. The same list with a second coin/25
        // entry fails, and so does a coin/2 entry, because USD has no 2-cent coin.
        return counts.All(c =>
            c.Count is >= 0 and <= MaxCount
            && allowed.Contains(new Denomination(c.Kind, c.ValueMinor))
            && seen.Add(new Denomination(c.Kind, c.ValueMinor)));
    }

    /// <summary>The JSON array the drawer view hands to <c>ShiftsClient</c> and to the local row.</summary>
    public static string Serialize(IReadOnlyList<DenominationCountDto> counts) =>
        JsonSerializer.Serialize(counts, OutboxJson.Options);

    /// <summary>Reads the stored JSON back, without constructing a shift: null/empty/unreadable → null.</summary>
    public static IReadOnlyList<DenominationCountDto>? Parse(string? json)
    {
        // Null, empty or whitespace-only input returns null before the deserializer is reached.
        // The caller therefore sees no breakdown instead of an exception.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // The stored text "null" is valid JSON and also comes back as null. A well-formed
            // array comes back as a list in stored order.
            return JsonSerializer.Deserialize<List<DenominationCountDto>>(json, OutboxJson.Options);
        }
        catch (JsonException)
        {
            // A corrupt blob is a missing breakdown, not a failed reconciliation: the denomination
            // rows quietly read back empty.
            return null;
        }
    }

    /// <summary>
    /// The ticket-ready breakdown, or null when there is none. The kind is passed through as the wire
    /// string without validation, so printing a breakdown cannot break because of a kind this build
    /// doesn't know.
    /// </summary>
    public static IReadOnlyList<ZReportDenomination>? ForReport(IReadOnlyList<DenominationCountDto>? counts) =>
        counts?.Select(c => new ZReportDenomination(c.Kind, c.ValueMinor, c.Count)).ToList();

    /// <summary>
    /// Every entry gets the lowercase kind "note" or "coin". The notes come first, then the coins,
    /// and each keeps the order given in the table.
    /// </summary>
    private static IReadOnlyList<Denomination> Of(long[] notes, long[] coins) =>
        [.. notes.Select(v => new Denomination("note", v)), .. coins.Select(v => new Denomination("coin", v))];
}

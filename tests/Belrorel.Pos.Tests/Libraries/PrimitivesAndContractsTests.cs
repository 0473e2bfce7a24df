/*
 * Checks the value types and the wire format. Money arithmetic works in minor units and refuses
 * mixed currencies and overflow. Every prefixed id type is found by reflection and round-trips
 * through its text form under a prefix no other type uses. The sync contracts serialize with the
 * web JSON defaults and reject payloads that lack required members.
 */
using System.Text.Json;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Tests.Libraries;

// Money and ids (006), and the wire shape of the sync contracts (005).
public class PrimitivesAndContractsTests
{
    /// <summary>
    /// Built from a lowercase code, which FromIso accepts, as the usd check below also shows.
    /// </summary>
    private static readonly Currency Eur = Currency.FromIso("eur");

    [Fact]
    public void Money_works_in_minor_units_and_prints_by_currency()
    {
        Assert.Equal(Money.Usd(425), Money.Usd(150) + Money.Usd(275));
        Assert.Equal(Money.Usd(-150), Money.Usd(100) - Money.Usd(250));
        Assert.Equal(Money.Usd(1400), Money.Usd(350) * 4);
        Assert.True(Money.Usd(1) < Money.Usd(2) && Money.Usd(2) >= Money.Usd(2));
        // USD prints with a symbol and two decimals; other currencies print as the amount followed
        // by the ISO code.
        Assert.Equal("$12.34", Money.Usd(1234).ToString());
        Assert.Equal("12.34 EUR", Money.FromMinor(1234, Eur).ToString());
        Assert.Equal(Currency.Usd, Currency.FromIso("usd"));
    }

    [Fact]
    public void Money_refuses_mixed_currencies_overflow_and_bad_codes()
    {
        var eur = Money.FromMinor(100, Eur);
        Assert.Throws<InvalidOperationException>(() => Money.Usd(100) + eur);
        // Comparison operators check the currency just as arithmetic does.
        Assert.Throws<InvalidOperationException>(() => Money.Usd(100) >= eur);
        // Addition is checked, so passing long.MaxValue throws instead of wrapping to a negative
        // amount.
        Assert.Throws<OverflowException>(() => Money.Usd(long.MaxValue) + Money.Usd(1));
        Assert.Throws<ArgumentException>(() => Currency.FromIso("US"));
    }

    [Fact]
    public void Every_id_type_round_trips_under_a_prefix_of_its_own()
    {
        // Every value type implementing IPrefixedId is found, so a new id type is covered here
        // without any edit to the test.
        var types = typeof(IPrefixedId).Assembly.GetTypes()
            .Where(t => t.IsValueType && typeof(IPrefixedId).IsAssignableFrom(t)).ToList();
        // Guards against the scan silently finding no types at all.
        Assert.Contains(typeof(EmployeeId), types);
        var prefixes = new HashSet<string>();
        foreach (var type in types)
        {
            // Prefix, New and Parse are looked up by name, so every id type must expose them as
            // static members with these names.
            var prefix = (string)type.GetProperty("Prefix")!.GetValue(null)!;
            Assert.True(prefixes.Add(prefix), $"{type.Name} reuses the prefix '{prefix}'.");
            var id = type.GetMethod("New")!.Invoke(null, null)!;
            var text = id.ToString()!;
            Assert.StartsWith(prefix + "_", text);
            Assert.Equal(id, type.GetMethod("Parse", [typeof(string)])!.Invoke(null, [text]));
        }
    }

    [Fact]
    public void Id_parse_refuses_a_wrong_prefix_and_malformed_text()
    {
        var ulid = Ulid.NewUlid();
        Assert.Throws<FormatException>(() => MerchantId.Parse($"loc_{ulid}"));
        // Rejected: null, empty text, another type's prefix, an uppercase prefix, an empty prefix,
        // a bare ulid and a body that is not a ulid. TryParse returns false for all of them rather
        // than throwing.
        foreach (var bad in new string?[] { null, "", $"loc_{ulid}", $"MER_{ulid}", $"_{ulid}", ulid.ToString(), "mer_123" })
            Assert.False(MerchantId.TryParse(bad, out _), bad);
        Assert.True(MerchantId.TryParse($"mer_{ulid}", out var ok));
        Assert.Equal(ulid, ok.Value);
    }

    [Fact]
    public void Catalog_change_round_trips_as_web_json_and_a_payload_missing_a_required_member_is_refused()
    {
        // The web defaults use camelCase names, which is why the check looks for basePriceMinor.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var change = new CatalogChange
        {
            Type = "product.updated",
            EntityId = "prod_1",
            OccurredAt = DateTimeOffset.UnixEpoch,
            Product = new ProductSnapshot
            {
                Id = "prod_1", Name = "Tea", Sku = "TEA", BasePriceMinor = 350, Currency = "USD", Type = "Physical",
                IsActive = true, IsOpenPrice = true, OpenPriceMaxMinor = 5000, UpdatedAt = DateTimeOffset.UnixEpoch,
            },
        };
        var json = JsonSerializer.Serialize(change, web);
        Assert.Contains("\"basePriceMinor\":350", json);
        // Record equality compares every member, so any member lost in the round trip fails this
        // check.
        Assert.Equal(change, JsonSerializer.Deserialize<CatalogChange>(json, web));
        // The snapshot lacks required members such as sku, so deserializing it throws instead of
        // leaving defaults.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ProductSnapshot>("""{"id":"prod_1","name":"Tea"}""", web));
    }
}

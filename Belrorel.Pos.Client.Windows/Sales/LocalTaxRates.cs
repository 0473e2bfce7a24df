/*
 * Keeps an in-memory table of the tax rules in force for each tax class, rebuilt from the local
 * database on each reload. RulesFor reads whichever table the last reload swapped in. Before any
 * reload, lookups see an empty table with no default class.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Sales;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Domain.Tax;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>The client's local mirror of tax configuration.</summary>
public sealed class LocalTaxRates : ITaxRates
{
    /// <summary>
    /// The table is replaced whole rather than edited, so a reader sees either the old table or the
    /// new one.
    /// </summary>
    private volatile TaxRateTable _table;

    public LocalTaxRates()
    {
        _table = new TaxRateTable(new Dictionary<TaxClassId, IReadOnlyList<TaxRule>>(), null);
    }

    public IReadOnlyList<TaxRule> RulesFor(TaxClassId? taxClassId) => _table.RulesFor(taxClassId);

    public bool IsConfigured { get; private set; }

    public async Task ReloadAsync(ClientDbContext db, CancellationToken cancellationToken = default)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // All rates are loaded, then filtered in memory against one captured instant. A rate is
        // kept when now falls in [EffectiveFrom, EffectiveUntil), and a null end means no expiry.
        List<TaxRate> rates = (await db.Set<TaxRate>().AsNoTracking().ToListAsync(cancellationToken))
            .Where(r => r.EffectiveFrom <= now && (r.EffectiveUntil is null || r.EffectiveUntil > now))
            .ToList();
        Dictionary<TaxRateId, TaxRate> rateById = rates.ToDictionary(r => r.Id);

        List<TaxClass> classes = await db.Set<TaxClass>().AsNoTracking().ToListAsync(cancellationToken);
        List<TaxClassRate> links = await db.Set<TaxClassRate>().AsNoTracking().ToListAsync(cancellationToken);

        Dictionary<TaxClassId, IReadOnlyList<TaxRule>> rules = [];
        foreach (TaxClass taxClass in classes)
        {
            // Links to rates not in force are dropped, and the rest follow Position order. A class
            // with no rate in force still gets an empty list.
            List<TaxRule> ordered = links
                .Where(l => l.TaxClassId == taxClass.Id && rateById.ContainsKey(l.TaxRateId))
                .OrderBy(l => l.Position)
                .Select(l => rateById[l.TaxRateId])
                .Select(rate => new TaxRule(rate.Id, rate.Name, rate.RateBasisPoints, rate.IsCompound))
                .ToList();
            rules[taxClass.Id] = ordered;
        }

        // Null when no class is flagged as default; if several are flagged, the first one loaded
        // wins.
        TaxClassId? defaultTaxClassId = classes.FirstOrDefault(c => c.IsDefault)?.Id;
        _table = new TaxRateTable(rules, defaultTaxClassId);
        // True whenever any class exists, even if none has a rate in force.
        IsConfigured = classes.Count > 0;
    }
}

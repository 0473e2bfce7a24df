/*
 * Turns each variant's option dictionary into till choices. VariantChoices is built once from
 * variant/options pairs and fixes the option names and whether option sets identify variants.
 * Callers then take an initial selection, test values against a partial selection, and ask Chosen
 * for a variant only when every name has a value. ParseOptions supplies those dictionaries from
 * stored JSON. VariantPrompt shows the picker window modally and hands back its result only when
 * the dialog reports success.
 */
using System.Text.Json;
using Belrorel.Pos.Client.Windows.ViewModels;
using Belrorel.Pos.Client.Windows.Views;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>Pure variant-selection logic, kept free of UI types so it is unit-testable: keys name/value
/// pairs, enumerates distinct values per name, tracks which combinations exist, picks an initial
/// selection, parses option JSON, and resolves the chosen variant. Fail-closed: combinations that don't
/// exist (or ambiguous/incomplete selections) never default to an arbitrary variant.</summary>
public sealed class VariantChoices<T>
{
    /// <summary>
    /// Every query scans this one list in the caller's order, so answers never depend on dictionary
    /// or hash ordering.
    /// </summary>
    private readonly IReadOnlyList<(T Variant, IReadOnlyDictionary<string, string> Options)> _variants;

    /// <summary>
    /// Names and ByOptions are computed here once and never change afterwards, even if the source
    /// sequence changes later.
    /// </summary>
    public VariantChoices(IEnumerable<(T Variant, IReadOnlyDictionary<string, string> Options)> variants)
    {
        // Materialising once means the source is enumerated a single time and every later query
        // sees the same snapshot.
        _variants = variants.ToList();
        var names = new List<string>();
        foreach (var v in _variants)
        {
            foreach (var key in v.Options.Keys)
            {
                // Ordinal comparison makes "Size" and "size" two separate names.
                if (!names.Contains(key, StringComparer.Ordinal))
                {
                    names.Add(key);
                }
            }
        }

        // Names must be fixed before ByOptions, which compares each variant's option count against
        // it.
        Names = names; // union of option names, in order of first appearance.
        // Example: two variants both giving Colour=Red and Size=M produce the same key, so
        // ByOptions is false. A variant that omits Size has fewer options than the names, which
        // also makes it false.
        var keys = _variants.Select(v => Key(v.Options)).ToList();
        // Keys are composed as name=value pairs joined by U+001F with name sorted ordinally, so two
        // variants with the same options share a key regardless of dictionary order. ByOptions requires
        // every variant to carry as many options as there are names and no two variants to share a key.
        ByOptions = names.Count > 0
            && _variants.All(v => v.Options.Count == names.Count)
            && keys.Distinct(StringComparer.Ordinal).Count() == keys.Count;
    }

    /// <summary>Option names across all variants, in order of first appearance.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>True when the byOptions model applies and combination lookup can be used.</summary>
    public bool ByOptions { get; }

    /// <summary>All variants, in the order given.</summary>
    public IReadOnlyList<T> All => _variants.Select(v => v.Variant).ToList();

    /// <summary>Distinct values of one option among the variants that carry it, in order of first appearance.</summary>
    public IReadOnlyList<string> ValuesOf(string name)
        => _variants.Select(v => v.Options.GetValueOrDefault(name)).OfType<string>().Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Initial selection: every name that has exactly one available value, so products with a
    /// single variant preselect it and the rest need explicit taps.</summary>
    public Dictionary<string, string> InitialSelection()
        => Names.Select(n => (Name: n, Values: ValuesOf(n)))
            .Where(x => x.Values.Count == 1)
            .ToDictionary(x => x.Name, x => x.Values[0], StringComparer.Ordinal);

    /// <summary>Whether option <paramref name="name"/>=<paramref name="value"/> is offered by at least one
    /// variant that also satisfies the rest of <paramref name="selection"/>.</summary>
    public bool IsAvailable(string name, string value, IReadOnlyDictionary<string, string> selection)
        => _variants.Any(v => v.Options.GetValueOrDefault(name) == value
            && selection.Where(s => s.Key != name).All(s => v.Options.GetValueOrDefault(s.Key) == s.Value));

    /// <summary>Variants whose options contain every name/value of <paramref name="selection"/>.</summary>
    public IReadOnlyList<T> Matching(IReadOnlyDictionary<string, string> selection)
        => _variants.Where(v => selection.All(s => v.Options.GetValueOrDefault(s.Key) == s.Value))
            .Select(v => v.Variant)
            .ToList();

    /// <summary>The resolved variant once <paramref name="selection"/> is complete (every name present) and
    /// uniquely determines one variant; null otherwise — including combinations that don't exist, so a
    /// chosen combination with no variant can never silently become one.</summary>
    public T? Chosen(IReadOnlyDictionary<string, string> selection)
    {
        // With no option names this test is always true and the empty selection matches every
        // variant, so a single variant is returned and two or more give default.
        if (Names.All(selection.ContainsKey))
        {
            var matches = Matching(selection);
            // A complete selection shared by two variants gives default rather than the first
            // match.
            if (matches is { Count: 1 })
            {
                return matches[0];
            }
        }
        return default;
    }

    /// <summary>Parses the stored options column (a JSON object of name→value) into a dictionary;
    /// empty for null/empty/invalid input. Blank keys or values are dropped and the rest are trimmed.</summary>
    public static IReadOnlyDictionary<string, string> ParseOptions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // Each call returns a new dictionary, so callers never share an empty instance.
            return new Dictionary<string, string>();
        }
        try
        {
            // Example: {" Size ":" M ","Colour":""} gives {Size=M}. A literal JSON null
            // deserialises to null, and the ?? turns it into an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                ?.Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                .ToDictionary(kv => kv.Key.Trim(), kv => kv.Value.Trim(), StringComparer.Ordinal)
                ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            // Malformed JSON, or a value that is not a string such as a number, lands here and
            // yields no options rather than an exception.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>Order-independent identity of an option set (name-sorted name=value pairs joined by
    /// U+001F).</summary>
    private static string Key(IReadOnlyDictionary<string, string> options)
        => string.Join("\u001F", options.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + kv.Value));
}

/// <summary>Opens the variant picker modal; resolves to the chosen option or null when cancelled.</summary>
public sealed class VariantPrompt : IVariantPrompt
{
    public VariantOption? Ask(string productName, IReadOnlyList<VariantOption> variants)
    {
        var viewModel = new VariantPickerViewModel(productName, variants);
        // When there is no current Application, Owner stays null and the window opens without an
        // owner.
        var dialog = new VariantPickerWindow(viewModel) { Owner = System.Windows.Application.Current?.MainWindow };
        // ShowDialog returns a nullable bool, so only an explicit true returns the view model's
        // result. False or null, as when the window is closed, gives null.
        return dialog.ShowDialog() == true ? viewModel.Result : null;
    }
}

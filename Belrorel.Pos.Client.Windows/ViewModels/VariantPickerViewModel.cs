/*
 * Holds display records for the sale screen and a picker that takes the operator from a product's
 * variants to one chosen variant. The constructor gives each variant and its parsed option values
 * to a VariantChoices helper, builds one chip per axis value, seeds a starting selection and calls
 * Refresh. Choose then edits the shared selection, and either completes through Finish when the
 * helper reports a chosen variant or runs Refresh again. In flat mode ChooseVariant completes
 * directly. Finish stores Result before raising CloseRequested, which is the host's signal to
 * close.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>A chip in the category strip.</summary>
public sealed record CategoryChip(CategoryId? Id, string Name, bool IsSelected);

/// <summary>One tax line, as displayed.</summary>
public sealed record TaxLineDisplay(string Name, string Amount);

/// <summary>One suspended sale, as displayed.</summary>
public sealed record ParkedSaleDisplay(Guid Id, string Label, string Summary);
/// <summary>One of the outlet's variants, as the <see cref="VariantPickerViewModel"/> lists it.</summary>
public sealed record VariantOption(ProductVariant Variant, string Label, string PriceText, string StockText);

/// <summary>One selectable value of an option axis (e.g. size "M"), highlighted <see cref="IsSelected"/> when chosen,
/// dimmed when no variant matches it alongside the other picks.</summary>
public sealed partial class OptionChoice(string name, string value) : ObservableObject
{
    /// <summary>The option axis this value belongs to (e.g. size).</summary>
    public string Name { get; } = name;

    /// <summary>The value of the axis (e.g. M).</summary>
    public string Value { get; } = value;

    /// <summary>
    /// These generated properties raise change notifications. After construction only Refresh
    /// writes them, so chips stay unselected and enabled until the constructor's Refresh runs.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isEnabled = true;
}

/// <summary>An option axis and its values.</summary>
public sealed record OptionGroup(string Name, IReadOnlyList<OptionChoice> Choices);

/// <summary>Lets the operator choose a variant — size, colour, flavour — selecting one value per option axis when the
/// outlet's variants carry them (else a single list); <see cref="Result"/> is set to the matching variant when the
/// picker completes and stays null when cancelled.</summary>
public sealed partial class VariantPickerViewModel : ObservableObject
{
    /// <summary>
    /// Choose and Refresh share these two fields. The helper answers which values are available and
    /// which variants match, and _selection holds at most one picked value per axis name.
    /// </summary>
    private readonly VariantChoices<VariantOption> _choices;
    private readonly Dictionary<string, string> _selection;

    /// <summary>Lists the outlet's variants (each with its display label, price and stock) beneath a product name;
    /// groups them per option axis when the variants carry options, else keeps the flat list.</summary>
    public VariantPickerViewModel(string productName, IReadOnlyList<VariantOption> variants)
    {
        ProductName = productName;
        // Pairs each variant with the options parsed from its OptionValuesJson and keeps the
        // VariantOption, so matches and the result carry its label, price and stock text.
        _choices = new VariantChoices<VariantOption>(
            variants.Select(v => (v, VariantChoices<VariantOption>.ParseOptions(v.Variant.OptionValuesJson))));
        ByOptions = _choices.ByOptions;
        Variants = variants;
        Groups = ByOptions
            ? _choices.Names.Select(n => new OptionGroup(n, [.. _choices.ValuesOf(n).Select(v => new OptionChoice(n, v))])).ToList()
            : [];
        // In flat mode the selection stays empty, so Refresh's chip loop has nothing to walk and
        // the summary covers every variant.
        _selection = ByOptions ? _choices.InitialSelection() : new Dictionary<string, string>(StringComparer.Ordinal);
        // Sets the chip states and Summary for the starting selection. The constructor never
        // completes the picker, even if that selection already pins one variant, so only Choose or
        // ChooseVariant can close it.
        Refresh();
    }

    /// <summary>Closes the host window — true when a variant was chosen, false when cancelled.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>The product, in the picker's title.</summary>
    public string ProductName { get; }

    /// <summary>Whether the product's variants have named options — so the picker groups by them with a <see cref="Summary"/> and
    /// completes once each is picked — rather than listing labelled variants to pick outright.</summary>
    public bool ByOptions { get; }

    /// <summary>Each option axis with its values (highlighted <see cref="OptionChoice.IsSelected"/> when chosen, dimmed
    /// <see cref="OptionChoice.IsEnabled"/> when no variant matches them alongside the other picks); empty unless <see cref="ByOptions"/>.</summary>
    public IReadOnlyList<OptionGroup> Groups { get; }

    /// <summary>The outlet's variants and their labels.</summary>
    public IReadOnlyList<VariantOption> Variants { get; }

    /// <summary>The variant the operator chose (<c>null</c> when cancelled).</summary>
    public VariantOption? Result { get; private set; }

    /// <summary>Choosing an option value: selects it (or clears it when already selected), then either completes —
    /// closing with the matching variant — once a variant is chosen, or refreshes the option states;
    /// does nothing for a dimmed value (one <see cref="Refresh"/> disabled).</summary>
    [RelayCommand]
    private void Choose(OptionChoice? choice)
    {
        if (choice is null || !choice.IsEnabled)
        {
            return;
        }

        // Picking the held value again clears that axis. With size "M" held, choosing "M" removes
        // size, while choosing "L" replaces it.
        if (_selection.TryGetValue(choice.Name, out var held) && held == choice.Value)
        {
            _selection.Remove(choice.Name);
        }
        else
        {
            _selection[choice.Name] = choice.Value;
        }

        // Completion is checked after every change, including a removal. When the helper reports a
        // chosen variant, the picker closes at once and skips Refresh.
        if (_choices.Chosen(_selection) is { } chosen)
        {
            Finish(chosen);
            return;
        }

        Refresh();
    }

    /// <summary>Choosing a variant (a flat pick): closes with it.</summary>
    [RelayCommand]
    private void ChooseVariant(VariantOption? v)
    {
        if (v is not null)
        {
            Finish(v);
        }
    }

    /// <summary>Cancels.</summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    private void Finish(VariantOption chosen)
    {
        // Result is assigned before the event, so a handler that reads it on true sees the chosen
        // variant. Cancel never sets it, so it stays null.
        Result = chosen;
        CloseRequested?.Invoke(true);
    }

    /// <summary>Recomputes each option value's selected and enabled state — available given the chosen values of the other axes —
    /// and the price <see cref="Summary"/>: the matching variants' price (or the range), or nothing when none match.</summary>
    private void Refresh()
    {
        foreach (var group in Groups)
        {
            foreach (var choice in group.Choices)
            {
                choice.IsSelected = _selection.TryGetValue(group.Name, out var picked) && picked == choice.Value;
                // The helper is given the full current selection, so dimming updates as other axes
                // are picked or cleared.
                choice.IsEnabled = _choices.IsAvailable(group.Name, choice.Value, _selection);
            }
        }

        // Distinct keeps the order of first occurrence, so the range uses the first and last
        // distinct price text in variant order, not a sorted minimum and maximum. For example,
        // "5.00", "5.00", "6.50" gives "5.00 – 6.50", and a single distinct price is shown alone.
        var prices = (ByOptions ? _choices.Matching(_selection) : Variants).Select(v => v.PriceText).Distinct().ToList();
        Summary = prices.Count switch
        {
            0 => string.Empty,
            1 => prices[0],
            _ => $"{prices[0]} – {prices[^1]}",
        };
    }

    /// <summary>The matching variants' price — or the range across them — in the picker's header; empty when none match.</summary>
    [ObservableProperty] private string _summary = string.Empty;
}

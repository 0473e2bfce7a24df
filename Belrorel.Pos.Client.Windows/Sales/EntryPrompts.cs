/*
 * Declares the blocking prompts the sales screen uses to ask staff for extra input: a general
 * entry prompt, a discount prompt and a variant picker. Each Ask call returns only once the user
 * has answered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Belrorel.Pos.Primitives;

namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>Client-side: show a modal and block until one result set is gathered.</summary>
public interface IEntryPrompt
{
    EntryResult Ask(EntryRequest request);
}

/// <summary>Discount prompt.</summary>
public interface IDiscountPrompt
{
    /// <summary><paramref name="appliesTo"/> is the amount a percentage applies to.
    /// <paramref name="hasDiscount"/> tells whether a discount is already applied.</summary>
    DiscountChoice Ask(string title, Money appliesTo, bool hasDiscount);
}

/// <summary>Pick a variant option for a product.</summary>
public interface IVariantPrompt
{
    /// <summary>
    /// The return type is nullable, so callers must handle the case where no variant is chosen.
    /// </summary>
    Belrorel.Pos.Client.Windows.ViewModels.VariantOption? Ask(
        string productName,
        IReadOnlyList<Belrorel.Pos.Client.Windows.ViewModels.VariantOption> variants);
}

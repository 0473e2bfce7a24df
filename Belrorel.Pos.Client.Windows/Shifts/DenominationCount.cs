/*
 * Drives the drawer-count panel. Each DenominationRow keeps the cashier's raw text and parses it
 * again every time Count or IsValid is read. Every text change raises the row's Changed event. The
 * owning DenominationCount has subscribed to that event, and in Recalculate it refreshes the
 * total, the total text and HasAnyCount, then raises TotalChanged. The rows are built once from
 * Denominations.For in the constructor and never added or removed afterwards. ToDtos gives the
 * non-zero counts in row order, ready for Denominations.Serialize and AreValid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Primitives;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// One drawer bucket on the count panel: the denomination, the count the cashier typed, and the
/// subtotal. Every change to the count raises <see cref="Changed"/>, so the owning
/// <see cref="DenominationCount"/> recalculates its total.
/// </summary>
public partial class DenominationRow : ObservableObject
{
    public DenominationRow(Denomination denomination) => Denomination = denomination;

    public Denomination Denomination { get; }

    public string Label => Denomination.Label;

    /// <summary>
    /// The raw text is kept so that a half-typed or bad entry stays in the box. The generated
    /// CountText setter raises change notices for it and for SubtotalText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubtotalText))]
    private string _countText = string.Empty;

    /// <summary>
    /// The parsed count, or zero when <see cref="CountText"/> is blank or not a bare digit string.
    /// Parsed with the same <see cref="NumberStyles.None"/> rule the validity check uses, so a
    /// mid-typing string in the count box is zero, never a parse exception in the change handler.
    /// </summary>
    public int Count => int.TryParse(CountText, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
        ? n
        : 0;

    /// <summary>
    /// Whether <see cref="CountText"/> is a recognizable count: blank, or a bare digit string within
    /// <see cref="Denominations.MaxCount"/>.
    /// </summary>
    public bool IsValid =>
        string.IsNullOrWhiteSpace(CountText)
        || (int.TryParse(CountText, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            && n <= Denominations.MaxCount);

    /// <summary>
    /// The subtotal uses the same parsed Count, so bad text adds nothing: for example, "3" on a
    /// 2000-cent note gives 6000, and "3x" gives 0.
    /// </summary>
    public long SubtotalMinor => Count * Denomination.ValueMinor;

    public string SubtotalText => Money.Usd(SubtotalMinor).ToString();

    public event EventHandler? Changed;

    /// <summary>
    /// Runs after every change to CountText, including the changes made by Increment, Decrement and
    /// Clear. That is what keeps the panel total up to date.
    /// </summary>
    partial void OnCountTextChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Bad or blank text counts as 0, so Increment turns it into "1". A count at MaxCount stays at
    /// MaxCount.
    /// </summary>
    [RelayCommand]
    private void Increment() => CountText = Math.Min(Denominations.MaxCount, Count + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Decrement stops at "0". On a blank row it writes "0", and from then on that row counts
    /// toward HasAnyCount.
    /// </summary>
    [RelayCommand]
    private void Decrement() => CountText = Math.Max(0, Count - 1).ToString(CultureInfo.InvariantCulture);
}

public partial class DenominationCount : ObservableObject
{
    public DenominationCount(string currency)
    {
        Currency = currency;
        foreach (var denomination in Denominations.For(currency))
        {
            var row = new DenominationRow(denomination);
            // The lambda sends every row change to the single Recalculate method, so the total
            // never lags behind a row.
            row.Changed += (_, _) => Recalculate();
            Rows.Add(row);
        }

        // The first calculation overwrites the "$0.00" placeholder and sets HasAnyCount. No one
        // has subscribed to TotalChanged yet at this point, so nothing hears that first event.
        Recalculate();
    }

    public string Currency { get; }

    /// <summary>
    /// Whether this till's currency has a denomination table. A till on a currency this client has
    /// no table for gets an empty count with no denomination rows.
    /// </summary>
    public bool IsAvailable => Rows.Count > 0;

    /// <summary>
    /// Fires on every recalculation, after the total and its text have been updated.
    /// </summary>
    public event EventHandler? TotalChanged;

    public ObservableCollection<DenominationRow> Rows { get; } = new();

    [ObservableProperty]
    private long _totalMinor;

    [ObservableProperty]
    private string _totalText = "$0.00";

    /// <summary>Whether the cashier counted anything at all.</summary>
    [ObservableProperty]
    private bool _hasAnyCount;

    /// <summary>
    /// A blank row is valid. Text that is not plain digits, or is over MaxCount, makes the whole
    /// count invalid even though that row adds nothing to the total.
    /// </summary>
    public bool IsValid => Rows.All(r => r.IsValid);

    /// <summary>
    /// Non-zero buckets only, in row order. Empty when the cashier counted nothing.
    /// </summary>
    public IReadOnlyList<DenominationCountDto> ToDtos() =>
    [.. Rows.Where(r => r.Count > 0).Select(r => new DenominationCountDto
    {
        Kind = r.Denomination.Kind,
        ValueMinor = r.Denomination.ValueMinor,
        Count = r.Count,
    })];

    [RelayCommand]
    private void Clear()
    {
        // Each cleared row raises Changed, so Recalculate runs once for each row. After the last
        // one the total is 0 and HasAnyCount is false.
        foreach (var row in Rows)
            row.CountText = string.Empty;
    }

    private void Recalculate()
    {
        // Example: a 2000-cent note counted 5 times plus a 25-cent coin counted 3 times gives
        // 10000 + 75 = 10075.
        TotalMinor = Rows.Sum(r => r.SubtotalMinor);
        TotalText = Money.Usd(TotalMinor).ToString();
        // A row whose text is "0" counts as counted here, but ToDtos leaves it out.
        HasAnyCount = Rows.Any(r => !string.IsNullOrWhiteSpace(r.CountText));
        // The event is raised last, so its handlers see the new total, text and HasAnyCount.
        TotalChanged?.Invoke(this, EventArgs.Empty);
    }
}

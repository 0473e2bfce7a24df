/*
 * WPF binding converters that show, hide or negate values in XAML; all of them are one-way except
 * InverseBoolConverter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Belrorel.Pos.Client.Windows.Common;

/// <summary>
/// True shows the element, false collapses it — so a piece of chrome disappears rather than
/// leaving a gap. Set <see cref="Inverted"/> for the reverse.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Inverted { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-bool value counts as false, so the element collapses, unless Inverted is
        // set, in which case it shows.
        var visible = value is bool b && b;
        if (Inverted)
        {
            visible = !visible;
        }
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: a two-way binding that writes back through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A bool, negated both ways; anything that is not a bool becomes true.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : true;

    /// <summary>
    /// Negation is its own inverse, so converting back simply runs Convert again; true becomes
    /// false and false becomes true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Convert(value, targetType, parameter, culture);
}

/// <summary>Visible unless the value is null or an empty string.</summary>
public sealed class NotNullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Whitespace-only strings and other values such as zero or false still count as visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null || (value is string s && s.Length == 0) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

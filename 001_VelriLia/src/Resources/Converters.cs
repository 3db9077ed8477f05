/*
 * Value converters for XAML bindings: one inverts a flag, the other picks a row background from a
 * selection flag.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Services;

namespace VelriLia.Converters;

public sealed class InvertedBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything but a boxed true, including null, gives true. ConvertBack applies the same rule, so
    /// two-way bindings round-trip.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>A selected file row takes the theme's selection colour; others stay transparent.</summary>
public sealed class SelectedMainFileRowBackgroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? ThemeService.SelectionBackground : Colors.Transparent;

    /// <summary>
    /// This binding is one-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuestCastingTool.Pages;
/// <summary>
/// Provides a value converter to convert null or empty string to Visibility.
/// </summary>
public class EmptyStringToVisibilityConverter : IValueConverter
{

    /// <summary>
    /// Converts a null or empty string value to a Visibility.
    /// </summary>
    /// <param name="value">The value to convert into a Visibility.</param>
    /// <param name="targetType">The target type to convert to, in this case Visibility.</param>
    /// <param name="parameter">Currently unused.</param>
    /// <param name="culture">The current region/culture.</param>
    /// <returns>Returns Visibility.Collapsed if the value is a null or empty string (or not a string), otherwise it returns Visibility.Visible.</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a string becomes null under "as" and collapses the element just like
        // an empty string. Whitespace-only text still shows as visible.
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Converts a Visibility value to a null or empty string, currently unimplemented.
    /// </summary>
    /// <param name="value">The value to convert back.</param>
    /// <param name="targetType">The target type to convert to, in this case string.</param>
    /// <param name="parameter">Currently unused.</param>
    /// <param name="culture">The current region/culture.</param>
    /// <returns>Never returns.</returns>
    /// <exception cref="NotImplementedException">Converting back from a Visibility value to a string is not currently supported.</exception>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Bindings using this converter must be one-way, since a two-way binding would throw here.
        throw new NotImplementedException();
    }
}

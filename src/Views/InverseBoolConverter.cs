/*
 * Negates a bool in both binding directions, so it suits two-way bindings; null or a non-bool
 * counts as false and becomes true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalvaVo.Views;

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Shared instance, so callers need not create their own.
    /// </summary>
    public static readonly InverseBoolConverter Instance = new InverseBoolConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }
}

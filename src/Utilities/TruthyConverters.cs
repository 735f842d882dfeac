/*
 * A one-way converter, usable directly in XAML as a markup extension, that maps a bound value to
 * Truthy or Falsy. Null, false, blank strings and zero ints, longs, floats, doubles and decimals
 * are falsy, and everything else is truthy. The two subclasses fix T to Visibility and bool.
 */
using System;
using System.Globalization;
using System.Windows.Markup;
using System.Windows.Data;
using System.Windows;

namespace CalvaVo.Utilities;

public class TruthyToObjectConverter<T> : MarkupExtension, IValueConverter
{
    public T Truthy { get; set; }
    public T Falsy { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return IsTruthy(value) ? Truthy : Falsy;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }

    private static bool IsTruthy(object value)
    {
        // Other numeric types, such as short or byte, fall to the last arm, so a zero of them
        // counts as truthy.
        return value switch
        {
            null => false,
            bool b => b,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            long l => l != 0,
            float f => f != 0f,
            double d => d != 0d,
            decimal dec => dec != 0m,
            _ => true
        };
    }
}

public class TruthyToVisibilityConverter : TruthyToObjectConverter<Visibility> { }
public class TruthyToBoolConverter : TruthyToObjectConverter<bool> { }

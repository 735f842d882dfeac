/*
 * Keeps a text box and a double in step both ways. Text that parses in the current culture sets
 * Value, and unparsable text leaves Value unchanged. Construction and each change of Value rewrite
 * the text, unless it already parses to that number.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Utilities.Controls;

/// <summary>
/// A text box holding a number: Value follows the text while it parses, and the text follows
/// Value.
/// </summary>
internal class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumberBox),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumberBox)d).ShowValue()));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public NumberBox()
    {
        ShowValue();
    }

    private void ShowValue()
    {
        // Typing "1.50" sets Value to 1.5. The callback then finds the text equal to Value and
        // leaves the typed digits as they are.
        if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double shown) || shown != Value)
            Text = Value.ToString(CultureInfo.CurrentCulture);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            Value = value;
    }
}

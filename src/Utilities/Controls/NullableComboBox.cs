/*
 * Wraps a ComboBox so that a leading "None" entry stands for a null selection. The outer control
 * exposes its own ItemsSource, SelectedItem, SelectedIndex and display properties, and the
 * constructor binds the inner combo to each one. NoneAppendConverter puts a DynamicNone
 * placeholder in front of the items, NullItemConverter maps null to that placeholder and back, and
 * OffsetConverter shifts indices by one to make room for it. Both converters get the same
 * DynamicNone instance, because ConvertBack recognises it by reference.
 */
#pragma warning disable CS8625

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace CalvaVo.Utilities.Controls;

public class OffsetConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Outer index i becomes inner index i + 1 because the placeholder occupies inner slot 0, so
    /// the default outer -1 maps to the placeholder at 0 and outer 2 maps to inner 3.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => (int)value + 1;

    /// <summary>
    /// Inner 0, the placeholder, maps back to outer -1, meaning no item.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => (int)value - 1;
}

public class NullItemConverter : System.Windows.Data.IValueConverter
{
    private DynamicNone none;
    public NullItemConverter(DynamicNone none) => this.none = none;

    /// <summary>
    /// A null selection is shown as the placeholder, so the combo displays the None entry instead
    /// of staying blank.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        object c = value == null ? none : value;
        Console.WriteLine($"NullItemConverter: Convert '{value}' to '{c}'");
        return value ?? none;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        object c = value == none ? null : value;
        Console.WriteLine($"NullItemConverter: Convert '{value}' back to '{c}'");
        // The comparison is by reference, so only this converter's own DynamicNone instance turns
        // back into null.
        return (value != none) ? value : null;
    }
}

public class NoneAppendConverter : IValueConverter
{
    private DynamicNone none;
    public NoneAppendConverter(DynamicNone none) => this.none = none;
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The placeholder is always first. When the bound value is not a sequence, such as a null
        // ItemsSource, the list holds only the placeholder. CollectionContainer passes the
        // source's change notifications on to the composite.
        var composite = new CompositeCollection { none };
        if (value is System.Collections.IEnumerable ien)
            composite.Add(new CollectionContainer { Collection = ien });
        return composite;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public class NullableComboBox : UserControl
{
    private readonly ComboBox combo = new ComboBox();
    private readonly DynamicNone none = new DynamicNone();

    public NullableComboBox()
    {
        // Each binding takes this control as its source, so callers bind to the outer properties
        // and the inner combo follows them.
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ItemsSource") { Source = this, Converter = new NoneAppendConverter(none) });
        combo.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedItem") { Source = this, Converter = new NullItemConverter(none) });
        combo.SetBinding(Selector.SelectedIndexProperty, new Binding("SelectedIndex") { Source = this, Converter = new OffsetConverter() });
        combo.SetBinding(ItemsControl.DisplayMemberPathProperty, new Binding("DisplayMemberPath") { Source = this });
        combo.SetBinding(ItemsControl.ItemContainerStyleProperty, new Binding("ItemContainerStyle") { Source = this });
        combo.SetBinding(ItemsControl.ItemTemplateProperty, new Binding("ItemTemplate") { Source = this });

        combo.SelectionChanged += (s, e) =>
        {
            // Whenever the inner selection drops to -1, index 0 is selected instead. The combo
            // then shows the placeholder, and through the converters the outer SelectedItem
            // receives null and the outer SelectedIndex receives -1.
            if (combo.SelectedIndex == -1)
            {
                combo.SelectedIndex = 0;
            }
        };

        Content = combo;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.Property == DataContextProperty)
        {
            combo.DataContext = e.NewValue;
        }

        base.OnPropertyChanged(e);
    }

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(System.Collections.IEnumerable), typeof(NullableComboBox), new FrameworkPropertyMetadata(null));
    /// <summary>
    /// SelectedItem and SelectedIndex bind two-way by default, so choices made in the inner combo
    /// reach the caller's bindings without setting Mode.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(NullableComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(NullableComboBox), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal));
    /// <summary>
    /// The change callback copies the path into the placeholder, so the combo gets "None" when it
    /// reads that property on the None entry. For example, with DisplayMemberPath "Title", reading
    /// Title on the placeholder returns "None". The callback runs only on a change, so until a path
    /// is set the placeholder keeps "Name".
    /// </summary>
    public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(NullableComboBox),
        new FrameworkPropertyMetadata(string.Empty, (d, e) => { ((NullableComboBox)d).none.DynamicMemberPath = (string)e.NewValue; }));

    public static readonly DependencyProperty ItemContainerStyleProperty = DependencyProperty.Register("ItemContainerStyle", typeof(Style), typeof(NullableComboBox), new PropertyMetadata(null));

    public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(NullableComboBox), new PropertyMetadata(null));

    public System.Collections.IEnumerable ItemsSource
    {
        get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public string DisplayMemberPath
    {
        get => (string)GetValue(DisplayMemberPathProperty);
        set => SetValue(DisplayMemberPathProperty, value);
    }

    public Style ItemContainerStyle
    {
        get => (Style)GetValue(ItemContainerStyleProperty);
        set => SetValue(ItemContainerStyleProperty, value);
    }

    public DataTemplate ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }
}

/*
 * Builds a list box whose items ignore single left clicks: the container override supplies an item
 * that passes only double clicks on to normal handling, and both classes keep their base class's
 * default style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo.Utilities.Controls;

internal class DoubleClickListBoxItem : ListBoxItem
{
    static DoubleClickListBoxItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleClickListBoxItem), new FrameworkPropertyMetadata(typeof(ListBoxItem)));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            base.OnMouseLeftButtonDown(e);
            return;
        }

        // A single click never reaches the base handler and is marked handled, so it does not
        // select the item.
        e.Handled = true;
    }
}

internal class DoubleClickListBox : ListBox
{
    static DoubleClickListBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleClickListBox), new FrameworkPropertyMetadata(typeof(ListBox)));
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        return new DoubleClickListBoxItem();
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        return item is DoubleClickListBoxItem;
    }
}

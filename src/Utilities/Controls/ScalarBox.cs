/*
 * Gives this NumberBox subclass its own default style key, so a theme style keyed to ScalarBox
 * applies to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Utilities.Controls;

internal class ScalarBox : NumberBox
{
    static ScalarBox()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScalarBox), new System.Windows.FrameworkPropertyMetadata(typeof(ScalarBox)));
    }
}

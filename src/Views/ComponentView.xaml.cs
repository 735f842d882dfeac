using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo.Views;

/// <summary>
/// Interaction logic for ComponentView.xaml
/// </summary>
[System.Windows.Markup.ContentPropertyAttribute("ComponentContent")]
public partial class ComponentView : UserControl
{
    // Header of the component
	public string Header
	{
		get { return (string)GetValue(HeaderProperty); }
		set { SetValue(HeaderProperty, value); }
    }

    // Visibility of the delete button
    public Visibility DeleteButton
    {
        get { return (Visibility)GetValue(DeleteButtonProperty); }
        set { SetValue(DeleteButtonProperty, value); }
    }

    /// <summary>
    /// Typed as FrameworkElement, so XAML child content assigned through the ContentProperty
    /// attribute must be an element, not a plain string or data object.
    /// </summary>
    public FrameworkElement ComponentContent
    {
        get { return (FrameworkElement)GetValue(ComponentContentProperty); }
        set { SetValue(ComponentContentProperty, value); }
    }

    // Using a DependencyProperty as the backing store for Header.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(ComponentView));

    /// <summary>
    /// Registered under the name "DeleteButton" to match the CLR property and the ElementName
    /// binding; renaming either breaks the binding silently.
    /// </summary>
    public static readonly DependencyProperty DeleteButtonProperty =
            DependencyProperty.Register("DeleteButton", typeof(Visibility), typeof(ComponentView));

    public static readonly DependencyProperty ComponentContentProperty =
            DependencyProperty.Register("ComponentContent", typeof(FrameworkElement), typeof(ComponentView));

    public ComponentView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the DataContext is not a Components.Component, so a view bound to anything
    /// else can't be removed from here.
    /// </summary>
    void OnDelete(object sender, MouseButtonEventArgs e)
    {
        // send notification to remove the component
        Components.Component c = this.DataContext as Components.Component;
        if (c != null)
        {
            // Removal is left to whoever listens for "RemoveComponent"; the view never detaches
            // itself.
            Mediator.Instance.Notify("RemoveComponent", c);
        }
    }
}

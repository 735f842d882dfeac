using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Views;

/// <summary>
/// Interaction logic for DockView.xaml
/// </summary>
public partial class DockView : UserControl
{
    /// <summary>
    /// One view per docked type, built on first show and kept, so switching tabs does not build
    /// views (and register their handlers) again. Every DockView shares them; a view sits in the
    /// DockView that is shown.
    /// </summary>
    private static readonly Dictionary<Type, FrameworkElement> _views = new();

    public DockView()
    {
        InitializeComponent();
        // Every DockView shares the one DockTabsManager instance as its data context.
        DataContext = Utilities.DockTabsManager.Instance;
    }

    private void OnTabContentLoaded(object sender, RoutedEventArgs e)
    {
        ShowTab((ContentControl)sender);
    }

    private void OnTabContentChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ShowTab((ContentControl)sender);
    }

    /// <summary>
    /// Puts the selected tab's view into this DockView's content, taking it from the DockView
    /// that held it; a DockView that is not shown leaves it where it is. No tab shows nothing.
    /// </summary>
    private static void ShowTab(ContentControl host)
    {
        if (!host.IsLoaded)
            return;
        if (host.DataContext is not Utilities.DockTabViewModel tab)
        {
            host.Content = null;
            return;
        }

        if (!_views.TryGetValue(tab.ContentType, out FrameworkElement view))
            _views[tab.ContentType] = view = (FrameworkElement)Activator.CreateInstance(tab.ContentType);

        if (host.Content == view)
            return;
        if (view.Parent is ContentControl previous)
            previous.Content = null;
        host.Content = view;
    }
}

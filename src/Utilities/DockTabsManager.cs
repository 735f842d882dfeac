/*
 * Holds the one shared list of docked tabs and the selected tab for binding. Dock toggles a view
 * type. If a tab for that type exists, the tab is removed and a new instance is shown in a
 * singleton window. Otherwise that window is closed and a new tab is added and selected. Tabs
 * store the view's type, not the view instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CalvaVo.Views;
using CalvaVo.Windows;

namespace CalvaVo.Utilities;

public class DockTabViewModel
{
    public required string Header { get; set; }
    public required Type ContentType { get; set; }
}

public class DockTabsManager : ViewModelBase
{
    public static DockTabsManager Instance { get; } = new DockTabsManager();
    public ObservableCollection<DockTabViewModel> Tabs { get; } = [];

    private DockTabViewModel selected;
    public DockTabViewModel Selected
    {
        get => selected;
        set
        {
            if (selected != value)
            {
                selected = value;
                OnPropertyChanged();
            }
        }
    }

    private DockTabsManager()
    {
        // The console tab is the starting tab and the initial selection.
        Tabs.Add(new DockTabViewModel
        {
            Header = "Console",
            ContentType = typeof(LoggerView)
        });

        Selected = Tabs.First();
    }

    public void Dock<TView>(TView view) where TView : FrameworkElement
    {
        // Tabs are matched by exact view type, not by view instance.
        var tabToRemove = Tabs.FirstOrDefault(tab => tab.ContentType == typeof(TView));

        if (tabToRemove != null)
        {
            // Selection moves to the first other tab before removal so it never points at a removed
            // tab; with no other tab it is cleared.
            Selected = Tabs.FirstOrDefault(tab => tab != tabToRemove);
            Tabs.Remove(tabToRemove);
            // The view passed in is not shown here; a new instance is created instead, so TView
            // needs a public parameterless constructor.
            SingletonWindow.ShowSingleton(Activator.CreateInstance<TView>());
        }
        else
        {
            SingletonWindow.CloseSingleton<TView>();

            // The header comes from the view's Tag, which must be a string or null, or the cast
            // throws.
            var newTab = new DockTabViewModel
            {
                Header = (string)view.Tag,
                ContentType = typeof(TView)
            };

            Tabs.Add(newTab);
            Selected = newTab;
        }
    }
}

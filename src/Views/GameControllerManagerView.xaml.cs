/*
 * Code-behind for a dockable view bound to the current project's GameControllerManager component;
 * it rebinds whenever the static project instance changes.
 */
using System.Windows;
using System.Windows.Input;
using CalvaVo.Components;
using CalvaVo.Properties;
using CalvaVo.Utilities;

namespace CalvaVo.Views;

/// <summary>
/// Interaction logic for GameControllerManagerView.xaml
/// </summary>
public partial class GameControllerManagerView : System.Windows.Controls.UserControl
{
    public GameControllerManagerView()
    {
        InitializeComponent();
        // Binds once at construction, so the view has data before any project swap occurs.
        Reset();
        Tag = Properties.Resources.game_controller_manager;
        Project.InstanceChanged += (_, _) => Reset();
    }

    void Reset()
    {
        DataContext = Project.Instance.GetComponent<GameControllerManager>();
    }

    private void OnDock(object sender, MouseButtonEventArgs e)
    {
        DockTabsManager.Instance.Dock<GameControllerManagerView>(this);
    }
}

using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Views;

/// <summary>
/// Interaction logic for DockView.xaml
/// </summary>
public partial class DockView : UserControl
{
    public DockView()
    {
        InitializeComponent();
        // Every DockView shares the one DockTabsManager instance as its data context.
        DataContext = Utilities.DockTabsManager.Instance;
    }
}

/*
 * Code-behind for a dockable log console. Three toggles build a MessageType bit mask that is
 * handed to the Logger. A Mediator broadcast then copies the toggle states into every other open
 * LoggerView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalvaVo.Properties;
using CalvaVo.Utilities;

namespace CalvaVo.Views;

/// <summary>
/// Interaction logic for LoggerView.xaml
/// </summary>
public partial class LoggerView : System.Windows.Controls.UserControl
{
    public LoggerView()
    {
        InitializeComponent();
        Tag = Properties.Resources.console;
        // The sender skips its own broadcast. Other views copy only the toggle states, because the
        // sender already applies the filter on the shared Logger.
        Mediator.Instance.Register("LoggerFilter", (o) =>
        {
            LoggerView lv = (LoggerView)o;
            if (lv == this)
            {
                return;
            }
            this.toggleInfo.IsChecked = lv.toggleInfo.IsChecked;
            this.toggleWarnings.IsChecked = lv.toggleWarnings.IsChecked;
            this.toggleErrors.IsChecked = lv.toggleErrors.IsChecked;
        });

        ((ItemsControl)scrollViewer.Content).SizeChanged += (s, e) =>
        {
            // Runs on each resize of the log list, so new entries keep the view scrolled to the
            // bottom.
            scrollViewer.ScrollToEnd();
        };
    }

    private void OnClear_Button_Click(object sender, RoutedEventArgs e)
    {
        Logger.Clear();
    }

    private void OnMessageFilter_Button_Click(object sender, RoutedEventArgs e)
    {
        // Unchecked or indeterminate toggles add nothing, so with all three off the filter is 0.
        int filter = 0;

        if (toggleInfo.IsChecked.GetValueOrDefault())
        {
            filter |= (int)MessageType.Info;
        }

        if (toggleWarnings.IsChecked.GetValueOrDefault())
        {
            filter |= (int)MessageType.Warning;
        }

        if (toggleErrors.IsChecked.GetValueOrDefault())
        {
            filter |= (int)MessageType.Error;
        }

        Mediator.Instance.Notify("LoggerFilter", this);
        Logger.SetMessagesFilter(filter);
    }

    private void OnDock(object sender, MouseButtonEventArgs e)
    {
        DockTabsManager.Instance.Dock<LoggerView>(this);
    }
}

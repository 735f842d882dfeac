/*
 * Edits the name of a WebRTC item from a text box and copies its Handle to the clipboard. The text
 * and Handle are captured when the box gains focus. On focus loss or Enter, a change to either one
 * makes the item remove its subject, take the new name, and add its subject again. Escape puts
 * back the captured text.
 */
using CalvaVo.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo
{
    /// <summary>
    /// WebRTCView
    /// </summary>
    public partial class WebRTCView : UserControl
    {
        private string _originalText = "";
        private string _originalHandle = "";
        public WebRTCView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Also records the Handle, so a Handle change made while editing triggers a commit even
        /// when the text is unchanged.
        /// </summary>
        private void Subject_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                _originalText = textBox.Text;
                if(DataContext is WebRTC item)
                {
                    _originalHandle = item.Handle;
                }
            }
        }

        private void Subject_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is not WebRTC item)
            {
                return;
            }
            if (sender is TextBox textBox)
            {
                // The remembered text and Handle are not updated here after a commit.
                if (textBox.Text != _originalText || item.Handle != _originalHandle)
                {
                    if (this.IsEnabled)
                    {
                        // The name is changed between the RemoveSubject and AddSubject calls.
                        item.RemoveSubject();
                        item.Name = textBox.Text;
                        item.AddSubject();

                    }
                }
            }
        }

        private void Subject_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox textBox)
                {
                    Keyboard.ClearFocus();
                    Subject_LostFocus(sender, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                if (sender is TextBox textBox)
                {
                    textBox.Text = _originalText;
                    e.Handled = true;
                }
            }
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            if (DataContext is not WebRTC item)
            {
                return;
            }
            // Copies the item's Handle as plain text.
            Clipboard.SetText(item.Handle);
        }
    }
}

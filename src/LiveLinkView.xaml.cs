/*
 * Code-behind for a text box that renames a LiveLink subject: the text at focus time is kept, a
 * changed name is committed on focus loss or Enter, and Escape puts the kept text back.
 */
using CalvaVo.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo
{
    /// <summary>
    /// Interaction logic for LiveLinkView.xaml
    /// </summary>
    public partial class LiveLinkView : UserControl
    {
        string _originalText = "";

        public LiveLinkView()
        {
            InitializeComponent();
        }

        private void Subject_GotFocus(object sender, RoutedEventArgs? e)
        {
            if (sender is TextBox textBox)
            {
                _originalText = textBox.Text;
            }
        }

        private void Subject_LostFocus(object sender, RoutedEventArgs? e)
        {
            // Nothing happens while the view is disabled or when the text is unchanged since
            // focus.
            if (sender is TextBox textBox && textBox.Text != _originalText && 
                IsEnabled)
            {
                // The subject is removed while the link still has its old Name, then added again
                // under the new one.
                if (DataContext is LiveLink link)
                {
                    link.RemoveSubject();
                    link.Name = textBox.Text;
                    link.AddSubject();
                }
            }
        }
        
        private void Subject_KeyDown(object sender, KeyEventArgs e) 
        {
            if (e.Key == Key.Enter) 
            {
                if (sender is TextBox) 
                {
                    Keyboard.ClearFocus();
                    // Also called directly, so Enter commits through the same path as a focus
                    // loss.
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
    }
}

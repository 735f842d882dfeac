/*
 * Code-behind for a text box that renames the subject of the link in its DataContext, which may be
 * a UnityLink, MobuLink or WarudoLink. The text at focus time is kept; Enter or focus loss commits
 * a changed name, and Escape restores the kept text.
 */
using CalvaVo.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo
{
    /// <summary>
    /// Interaction logic for RPLinkView.xaml
    /// </summary>
    public partial class RPLinkView : UserControl
    {
        string _originalText;

        public RPLinkView()
        {
            InitializeComponent();
            _originalText = "";
        }

        private void Subject_GotFocus(object? sender, RoutedEventArgs? e)
        {
            if (sender is TextBox textBox)
            {
                _originalText = textBox.Text;
            }
        }

        private void Subject_LostFocus(object? sender, RoutedEventArgs? e)
        {
            // Skipped while the view is disabled or when the name is unchanged since focus.
            if (sender is TextBox textBox && textBox.Text != _originalText && 
                IsEnabled)
            {
                // Each link type is renamed the same way: remove the subject under the old Name,
                // set the new Name, then add it back. Any other DataContext is ignored.
                if (DataContext is UnityLink unityLink)
                {
                    unityLink.RemoveSubject();
                    unityLink.Name = textBox.Text;
                    unityLink.AddSubject();
                }
                else if (DataContext is MobuLink mobuLink)
                {
                    mobuLink.RemoveSubject();
                    mobuLink.Name = textBox.Text;
                    mobuLink.AddSubject();
                }
                else if (DataContext is WarudoLink warudoLink)
                {
                    warudoLink.RemoveSubject();
                    warudoLink.Name = textBox.Text;
                    warudoLink.AddSubject();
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
                    // Called directly as well, so Enter commits without relying on the focus
                    // change.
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

/*
 * A message box window built in code. The constructor sets the caption and text, picks an icon
 * kind from the image, and adds one button per choice of the button set. Each button stores its
 * result in Result and closes the window. Result stays None when the window closes in any other
 * way, and also for a button set that matches no case, which adds no buttons.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo
{
    /// <summary>
    /// The application's message box: the message, the icon of the given image and the
    /// buttons of the given set; Result holds the button pressed.
    /// </summary>
    public partial class NeoMessageBox : Window
    {
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public NeoMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            InitializeComponent();
            Title = caption;
            this.message.Text = message;

            // Question shares the Information icon. None and any other image collapse the icon,
            // which then takes no layout room.
            switch (image)
            {
                case MessageBoxImage.Error:
                    icon.Kind = PackIconKind.CloseCircle;
                    break;
                case MessageBoxImage.Warning:
                    icon.Kind = PackIconKind.Alert;
                    break;
                case MessageBoxImage.Information:
                case MessageBoxImage.Question:
                    icon.Kind = PackIconKind.Information;
                    break;
                default:
                    icon.Visibility = Visibility.Collapsed;
                    break;
            }

            // The first button added is the default, pressed by Enter, and the last is the cancel
            // button, pressed by Escape; OK alone is both. Escape clicks that button, so Result
            // becomes Cancel, No or OK rather than staying None.
            switch (button)
            {
                case MessageBoxButton.OK:
                    AddButton("OK", MessageBoxResult.OK, true, true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton("OK", MessageBoxResult.OK, true, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false, true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton("Yes", MessageBoxResult.Yes, true, false);
                    AddButton("No", MessageBoxResult.No, false, true);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("Yes", MessageBoxResult.Yes, true, false);
                    AddButton("No", MessageBoxResult.No, false, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false, true);
                    break;
            }
        }

        private void AddButton(string text, MessageBoxResult result, bool isDefault, bool isCancel)
        {
            // The 5-unit left margin spaces the buttons apart, and MinWidth keeps short labels
            // such as "No" as wide as the others.
            Button b = new Button { Content = text, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
            b.Click += (s, e) =>
            {
                Result = result;
                Close();
            };
            buttons.Children.Add(b);
        }
    }
}

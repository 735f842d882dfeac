/*
 * Splash window that loads its XAML layout and attaches a handler to its Loaded event, which runs
 * once the window has been laid out.
 */
using CalvaVo.Utilities;
using System.Windows;


namespace CalvaVo
{
    
    public partial class SplashScreen : Window
    {
        
        public SplashScreen()
        {
            InitializeComponent();
            this.Loaded += SplashScreen_Loaded;
        }

        private async void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            
        }
    }
}

/*
 * Dialog that reads a camera count and an actor count, reloads the OmniViewCapture plugin and
 * reconfigures its models with those counts. It closes only when the counts pass the checks.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CalvaVo.Windows
{
    public partial class OptimizationSettingsWindow : Window
    {
        public OptimizationSettingsWindow()
        {
            InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            OmniViewCapture ovc = Project.Instance.GetPlugin<OmniViewCapture>();
            if (ovc == null)
                return;
            
            int nCams;
            // A failed parse leaves 0, so empty or overlong input falls below the lower bounds
            // checked next and the dialog stays open.
            int.TryParse(textBoxNCams.Text, out nCams);

            int nActors;
            int.TryParse(textBoxNActors.Text, out nActors);
            if (nCams < 2 || nActors < 1)
                return;
            
            ovc.Unload();
        
            if(ovc.Load())
                ovc.ConfigureAndOptimizeModels(nCams, nActors);
        
            Close();
        }
        
        private void PositiveNumber(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled rejects the typed text unless every character in it is
            // numeric.
            e.Handled = !e.Text.All(cc => char.IsNumber(cc));
            base.OnPreviewTextInput(e);
        }
    }
}

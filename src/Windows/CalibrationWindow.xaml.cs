using System.Windows;

namespace CalvaVo
{
    /// <summary>
    /// Shows the frame and the calibration of the VideoCamera in its DataContext.
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        public CalibrationWindow()
        {
            InitializeComponent();
        }
    }
}

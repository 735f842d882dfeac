using System.Windows.Controls;

namespace CalvaVo.Views
{
    /// <summary>
    /// A tile of the camera feed: the frame of the VideoCamera in its DataContext.
    /// </summary>
    public partial class VideoCameraControl : UserControl
    {
        public VideoCameraControl()
        {
            InitializeComponent();
        }
    }
}

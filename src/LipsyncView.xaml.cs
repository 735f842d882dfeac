using System.Windows.Controls;

namespace CalvaVo
{
    /// <summary>
    /// Interaction logic for LipsyncView.xaml
    /// </summary>
    public partial class LipsyncView : UserControl
    {
        public LipsyncView()
        {
            InitializeComponent();
        }
    }
}

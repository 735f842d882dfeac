/*
 * Code-behind for the actor view; it only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace CalvaVo.Views
{
    public partial class ActorView : UserControl
    {
        public ActorView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;

namespace CalvaVo
{
    public partial class App : Application
    {
    }
}

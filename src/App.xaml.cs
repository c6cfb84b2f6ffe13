using System.Windows;

namespace IHM_RMT
{
    public partial class App : Application
    {
    }
}

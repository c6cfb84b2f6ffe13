using System.Windows;
using IHM_RMT.ViewModels;

namespace IHM_RMT
{
    public partial class CompatWindow : Window
    {
        public CompatWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}

using System.Windows;
using IHM_RMT.ViewModels;

namespace IHM_RMT
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            MainViewModel viewModel = new MainViewModel(Dispatcher);
            viewModel.MainWindow = this;
            DataContext = viewModel;
        }
    }
}

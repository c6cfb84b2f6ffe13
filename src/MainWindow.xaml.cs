using System.Windows;
using System.Windows.Input;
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

        // Sans barre de titre système, la fenêtre se déplace par sa propre barre de titre.
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        // Actualise la liste des ports en gardant le port choisi s'il existe encore.
        private void COMPorts_DropDownOpened(object sender, System.EventArgs e)
        {
            ((MainViewModel)DataContext).RefreshCOMPorts(false);
        }
    }
}

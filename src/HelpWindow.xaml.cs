using System.ComponentModel;
using System.Windows;

namespace IHM_RMT
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // La fenêtre est masquée au lieu d'être fermée, pour que le prochain ShowDialog fonctionne.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}

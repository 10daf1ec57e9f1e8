/*
 * The loaded handler initializes the view model and returns early if that fails; only after it
 * succeeds does it confirm update health and then check for a launcher self-update.
 */
using System.Windows;
using Launcher.App.ViewModels;

namespace Launcher.App
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!await _viewModel.InitializeAsync())
            {
                return;
            }
            ((App)Application.Current).ConfirmUpdateHealth();
            await _viewModel.CheckForSelfUpdateAsync(false);
        }

    }
}

/*
 * A splash window typed to its view model builds a main window with a new view model, leaving the
 * caller to show it, and closes itself from a routed event handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels;

namespace Gml.Launcher.Views.SplashScreen
{
    public partial class SplashScreen : ReactiveWindow<SplashScreenViewModel>
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        public MainWindow GetMainWindow()
        {
            var mainWindow = new MainWindow();

            // Each of the view model's three constructor arguments is passed as null.
            mainWindow.DataContext = new MainWindowViewModel(null, null, null);

            return mainWindow;
        }

        /// <summary>
        /// The unused sender and event arguments only fit the routed event handler signature.
        /// </summary>
        private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    }
}

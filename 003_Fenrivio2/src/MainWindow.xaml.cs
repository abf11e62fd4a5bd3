/*
 * Main application window: when it loads it writes the assembly version into its title. When the
 * user tries to close it while the unit is not disconnected, it asks for confirmation first. Once
 * it has closed, it shuts down the whole application.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fenrivio;
using Fenrivio2.Views;

namespace Fenrivio2
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var version = GetType().Assembly.GetName().Version;

            Title = Title.Replace("VERSION", String.Format("{0}.{1} (rev. {2})", version.Major, version.Minor, version.Revision));

            new EventViewerWindow();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Shutdown ends the application even if other windows are still open.
            Application.Current.Shutdown();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Any state other than Disconnected counts as connected, including states part way through
            // opening or closing.
            if (FenrivioUnit.Instance.ConnectionState != FenrivioConnectionState.Disconnected)
            {
                var result = MessageBox.Show("You should disconnect before closing DALECview. Are you sure you want to exit?\r\n\r\nPress Yes to exit anyway or No to cancel.",
                                             "Still connected",
                                             MessageBoxButton.YesNo,
                                             MessageBoxImage.Warning);
                // Only an explicit No keeps the window open; Yes lets closing go ahead, and
                // Window_Closed then ends the application.
                if (result == MessageBoxResult.No)
                    e.Cancel = true;
            }
        }
    }
}

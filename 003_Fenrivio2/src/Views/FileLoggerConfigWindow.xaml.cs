/*
 * Edits the file-logging settings. A nested view model copies each value out of the application
 * Settings when the window is created, and the window binds to it on load. The browse buttons fill
 * the file or folder field through dialogs. OK writes the values back and saves them; Cancel
 * closes without touching Settings. OK only writes the fields of the chosen mode: manual stores
 * the file name, while auto stores the folder, suffix, window type and both the SZA and UTC
 * bounds.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fenrivio2.Properties;
using Microsoft.Win32;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for FileLoggerConfigWindow.xaml
    /// </summary>
    public partial class FileLoggerConfigWindow : Window
    {
        public FileLoggerConfigWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Exposes the same instance the window binds to, so code holding the window can read the
        /// edited values.
        /// </summary>
        internal ViewModel Data { get { return viewModel; } }
        ViewModel viewModel = new ViewModel();

        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Each of the two flags is read from the stored string on its own. If the string
            /// matches neither "Manual" nor "Auto", both flags start false, and OK_click then saves
            /// the auto branch because it tests only IsManualMode.
            /// </summary>
            bool isManualMode = Settings.Default.ManualOrAuto.Equals("Manual", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Setting either flag forces its partner to the opposite value and notifies both, so
            /// paired radio buttons stay exclusive.
            /// </summary>
            public bool IsManualMode { get { return isManualMode; } set { isManualMode = value; isAutoMode = !value; NotifyPropertyChanged("IsManualMode"); NotifyPropertyChanged("IsAutoMode"); } }

            bool isAutoMode = Settings.Default.ManualOrAuto.Equals("Auto", StringComparison.OrdinalIgnoreCase);
            public bool IsAutoMode { get { return isAutoMode; } set { isAutoMode = value; isManualMode = !value; NotifyPropertyChanged("IsAutoMode"); NotifyPropertyChanged("IsManualMode"); } }

            string fileSpec = Settings.Default.FileSpec;
            public string FileSpec { get { return fileSpec; } set { fileSpec = value; NotifyPropertyChanged("FileSpec"); } }

            string pathSpec = Settings.Default.PathSpec;
            public string PathSpec { get { return pathSpec; } set { pathSpec = value; NotifyPropertyChanged("PathSpec"); } }

            string fileSuffix = Settings.Default.FileSuffix;
            public string FileSuffix { get { return fileSuffix; } set { fileSuffix = value; NotifyPropertyChanged("FileSuffix"); } }
            
            /// <summary>
            /// Works like the Manual/Auto pair: if the stored string matches neither "SZA" nor
            /// "UTC", both flags start false, and OK_click then stores "UTC" because it tests only
            /// IsSZA.
            /// </summary>
            bool isSZA = Settings.Default.SZAorUTC.Equals("SZA", StringComparison.OrdinalIgnoreCase);
            public bool IsSZA { get { return isSZA; } set { isSZA = value; isUTC = !value; NotifyPropertyChanged("IsSZA"); NotifyPropertyChanged("IsUTC"); } }

            float szaStart = Settings.Default.SZAStart;
            public float SZAStart { get { return szaStart; } set { szaStart = value; NotifyPropertyChanged("SZAStart"); } }

            float szaStop = Settings.Default.SZAStop;
            public float SZAStop { get { return szaStop; } set { szaStop = value; NotifyPropertyChanged("SZAStop"); } }

            bool isUTC = Settings.Default.SZAorUTC.Equals("UTC", StringComparison.OrdinalIgnoreCase);
            public bool IsUTC { get { return isUTC; } set { isUTC = value; isSZA = !value; NotifyPropertyChanged("IsUTC"); NotifyPropertyChanged("IsSZA"); } }

            TimeSpan utcStart = Settings.Default.UTCStart;
            public TimeSpan UTCStart { get { return utcStart; } set { utcStart = value; NotifyPropertyChanged("UTCStart"); } }

            TimeSpan utcStop = Settings.Default.UTCStop;
            public TimeSpan UTCStop { get { return utcStop; } set { utcStop = value; NotifyPropertyChanged("UTCStop"); } }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The handler is copied to a local first, so an unsubscribe between the null check and
            /// the call cannot cause a null invocation.
            /// </summary>
            void NotifyPropertyChanged(String name)
            {
                var pc = PropertyChanged;
                if (pc != null) pc(this, new PropertyChangedEventArgs(name));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Bindings see the view model only from Loaded onward, although its values are already
            // filled in at construction.
            DataContext = viewModel;
        }

        private void FileSpec_click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "FENRIVIO log files (*.log)|*.log";

            // The saved value is a full file name; the dialog starts in its folder.
            string startPath = viewModel.FileSpec;
            // For example, a saved "C:\logs\run.log" makes the dialog open in "C:\logs".
            if (!String.IsNullOrEmpty(startPath))
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(startPath);
            var success = dlg.ShowDialog();

            // ShowDialog returns a nullable bool; false or null means the user cancelled, and
            // FileSpec is left as it was.
            if (success != true)
                return;

            viewModel.FileSpec = dlg.FileName;
        }

        private void PathSpec_click(object sender, RoutedEventArgs e)
        {
            var currentFolder = viewModel.PathSpec;
            var folderSelector = new System.Windows.Forms.FolderBrowserDialog();

            // Only null is skipped; any other stored string is handed to the dialog as its
            // starting folder.
            if (currentFolder != null)
                folderSelector.SelectedPath = currentFolder;

            // Uses the Windows Forms folder dialog, so its result is compared with the Windows
            // Forms DialogResult type.
            if (folderSelector.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            var folder = folderSelector.SelectedPath;
            viewModel.PathSpec = folder;
        }

        private void OK_click(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsManualMode)
            {
                Settings.Default.ManualOrAuto = "Manual";
                Settings.Default.FileSpec = viewModel.FileSpec;
            }
            else
            {
                Settings.Default.ManualOrAuto = "Auto";
                Settings.Default.PathSpec = viewModel.PathSpec;
                Settings.Default.FileSuffix = viewModel.FileSuffix;
                if (viewModel.IsSZA)
                    Settings.Default.SZAorUTC = "SZA";
                else
                    Settings.Default.SZAorUTC = "UTC";
                Settings.Default.UTCStart = viewModel.UTCStart;
                Settings.Default.UTCStop = viewModel.UTCStop;
                Settings.Default.SZAStart = viewModel.SZAStart;
                Settings.Default.SZAStop = viewModel.SZAStop;
            }
            // Until Save runs, the changes exist only in memory for this session.
            Settings.Default.Save();

            // Setting DialogResult is allowed only when the window was opened with ShowDialog,
            // which then returns true to the caller.
            DialogResult = true;
            Close();
        }

        private void Cancel_click(object sender, RoutedEventArgs e)
        {
            // Leaving DialogResult unset makes ShowDialog return false, and the view model's edits
            // are discarded with the window.
            Close();
        }
    }
}

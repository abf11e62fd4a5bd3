/*
 * A window that lists files stored on the unit and lets the user refresh the list, download the
 * selected file into a chosen folder, or delete it after confirming. Each button is bound to a
 * label and an enabled flag in the nested view model. Each handler sets a busy label and disables
 * its button before calling an operation on FenrivioUnit.Instance, and the operation's success and
 * failure callbacks restore both. Opening the window triggers a refresh. The last chosen download
 * folder is kept in a static field, so later windows offer it again during the same run.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using WF = System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Shapes;
using Fenrivio.Util;
using System.IO;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for DownloadWindow.xaml
    /// </summary>
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// Static, so it is shared by every DownloadWindow. It stays null until a folder has been
        /// picked and confirmed with OK.
        /// </summary>
        private static string previousPath;

        public class ViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Replaced by a new collection on each successful refresh, and changed in place when a
            /// deletion succeeds.
            /// </summary>
            ObservableCollection<FenrivioFileInfo> files;
            string status;
            FenrivioFileInfo selected;

            /// <summary>
            /// The label texts also act as busy markers: the Selected setter compares DeleteLabel
            /// and DownloadLabel against "Deleting..." and "Downloading..." to decide whether to
            /// re-enable those buttons.
            /// </summary>
            string refreshLabel = "Refresh";
            bool refreshEnabled = true;
            string downloadLabel = "Download...";
            bool downloadEnabled = true;
            string deleteLabel = "Delete...";
            bool deleteEnabled = true;
            string progressLabel = "";
            public ObservableCollection<FenrivioFileInfo> Files
            {
                get { return files; }
                set
                {
                    files = value;
                    Notify("Files", PropertyChanged);
                }
            }

            public string Status
            {
                get { return status; }
                set
                {
                    status = value;
                    Notify("Status", PropertyChanged);
                }
            }

            /// <summary>
            /// Choosing an item enables Download and Delete, unless that one is still running, and
            /// clearing the selection (null) disables both, so the click handlers rarely see a null
            /// selection.
            /// </summary>
            public FenrivioFileInfo Selected
            {
                get
                {
                    return selected;
                }
                set {
                    selected = value;
                    Notify("Selected", PropertyChanged);
                    // For example, changing the selection during a download leaves DownloadEnabled
                    // false while DeleteEnabled follows the new selection.
                    DeleteEnabled = value != null && DeleteLabel != "Deleting...";
                    DownloadEnabled = value != null && DownloadLabel != "Downloading...";
                }
            }

            public string RefreshLabel {
                get { return refreshLabel; }
                set {
                    refreshLabel = value;
                    Notify("RefreshLabel", PropertyChanged);
                }
            }

            public bool RefreshEnabled
            {
                get { return refreshEnabled; }
                set
                {
                    refreshEnabled = value;
                    Notify("RefreshEnabled", PropertyChanged);
                }
            }
            public string DownloadLabel
            {
                get { return downloadLabel; }
                set
                {
                    downloadLabel = value;
                    Notify("DownloadLabel", PropertyChanged);
                }
            }
            public bool DownloadEnabled
            {
                get { return downloadEnabled; }
                set
                {
                    downloadEnabled = value;
                    Notify("DownloadEnabled", PropertyChanged);
                }
            }
            public string DeleteLabel
            {
                get { return deleteLabel; }
                set
                {
                    deleteLabel = value;
                    Notify("DeleteLabel", PropertyChanged);
                }
            }
            public bool DeleteEnabled
            {
                get { return deleteEnabled; }
                set
                {
                    deleteEnabled = value;
                    Notify("DeleteEnabled", PropertyChanged);
                }
            }
            public string ProgressLabel
            {
                get { return progressLabel; }
                set
                {
                    progressLabel = value;
                    Notify("ProgressLabel", PropertyChanged);
                }
            }
            private void Notify(string name, PropertyChangedEventHandler handler)
            {
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }

        ViewModel viewModel = new ViewModel();

        public DownloadWindow()
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The file list is requested as soon as the window has loaded.
            PerformRefresh();
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            var file = viewModel.Selected;
            if (file == null)
                return;

            WF.FolderBrowserDialog dialog = new WF.FolderBrowserDialog();
            
            // Starts the folder dialog at the folder chosen last time, if there is one.
            if (previousPath != null)
                dialog.SelectedPath = previousPath;
            WF.DialogResult result = dialog.ShowDialog();

            // Cancelling the dialog leaves the buttons and the remembered folder unchanged.
            if (result != WF.DialogResult.OK)
                return;

            previousPath = dialog.SelectedPath;

            viewModel.DownloadEnabled = false;
            viewModel.DownloadLabel = "Downloading...";

            string localFilename;
            // Keeps only the part after the last '/' of the device path. "data/log1.bin" becomes
            // "log1.bin", while "log1.bin" and "data/" are kept whole because they have no slash
            // or end in one.
            int index = file.Filename.LastIndexOf('/');
            if (index >= 0 && index < file.Filename.Length - 1)
                localFilename = file.Filename.Substring(index + 1);
            else
                localFilename = file.Filename;

            string localPath = System.IO.Path.Combine(dialog.SelectedPath, localFilename);
           
            // Takes three callbacks: completion, progress with a byte count, and error. Completion
            // and error both restore the Download button.
            Fenrivio.FenrivioUnit.Instance.DownloadFile(file.Filename, localPath,
                () => {
                    viewModel.DownloadLabel = "Download...";
                    viewModel.DownloadEnabled = true;
                    viewModel.ProgressLabel = "Complete!";
                },
                (bytes) => {
                    // For example, 2560 bytes received shows "2.5 KB received".
                    viewModel.ProgressLabel = string.Format("{0:0.0} KB received", (float)bytes / 1024);                    
                },
                (ex) => {
                    MessageBox.Show(ex.Message, "Download failure");
                    viewModel.ProgressLabel = "Failure";
                    viewModel.DownloadLabel = "Download...";
                    viewModel.DownloadEnabled = true;
            });
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            PerformRefresh();
        }

        private void PerformRefresh()
        {
            // Disabling Refresh until a callback runs prevents overlapping list requests.
            viewModel.RefreshLabel = "Refreshing...";
            viewModel.RefreshEnabled = false;
            Fenrivio.FenrivioUnit.Instance.ListFiles((list) => {

                // Binds a fresh collection built from the returned list, replacing the previous
                // one entirely.
                viewModel.Files = new ObservableCollection<FenrivioFileInfo>(list);
                viewModel.RefreshEnabled = true;
                viewModel.RefreshLabel = "Refresh";
            }, (ex) => {
                // On failure the previously shown list is kept and only the button is restored.
                MessageBox.Show(ex.Message, "Could not refresh file list", MessageBoxButton.OK, MessageBoxImage.Hand);  

                viewModel.RefreshEnabled = true;
                viewModel.RefreshLabel = "Refresh";
            });
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var file = viewModel.Selected;
            if(file == null)
            {
                MessageBox.Show("No file is selected.", "Delete file", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            
            MessageBoxResult result = MessageBox.Show("Are you sure you want to delete '"+file.Filename+"'?\r\n\r\nPress Yes to delete or No to cancel.", "Confirm deletion", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            // Only an explicit No cancels; Yes continues with the deletion.
            if (result == MessageBoxResult.No)
                return;


            viewModel.DeleteLabel = "Deleting...";
            viewModel.DeleteEnabled = false;

            Fenrivio.FenrivioUnit.Instance.DeleteFile(file.Filename, () => {

                // Dispatcher.Invoke runs these updates on the window's UI thread and blocks the
                // calling thread until they finish.
                this.Dispatcher.Invoke(new Action(() => {
                    viewModel.DeleteEnabled = true;
                    viewModel.DeleteLabel = "Delete";
                    // Removes the deleted entry from the shown list, so no refresh is needed after
                    // a successful delete.
                    viewModel.Files.Remove(file);

                }));

            }, (ex) => { 

                // On failure the entry stays in the list and the button is re-enabled so the user
                // can retry.
                MessageBox.Show(ex.Message, "Problem deleting the file", MessageBoxButton.OK, MessageBoxImage.Hand);

                viewModel.DeleteEnabled = true;
                viewModel.DeleteLabel = "Delete";
            });
        }
    }
}

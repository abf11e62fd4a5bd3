/*
 * Collects a calibration file, an output folder and a list of input log files, and saves each
 * chosen path to the application settings so the next start shows it again. Process_Click takes
 * these values from the controls on the UI thread, disables its button and passes the work to
 * Begin. Begin runs the work on a thread-pool thread and then sends the success or failure
 * callback, followed by the finished callback, back to the UI thread through the Dispatcher. The
 * work loads the calibration with CalibrationFile.LoadFrom and hands it to
 * FenrivioLogFile.ApplyCalibration along with callbacks for errors, messages and completed files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

using DALECproc.Model;
using DALECproc.Views;

namespace DALECproc
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Puts the assembly version into the title where the text has the "VERSION" placeholder.
        /// For version 4.0.1234.5678 the title reads "4.0 (rev. 5678)", and the build number is
        /// left out. A title without the placeholder is not changed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var version = GetType().Assembly.GetName().Version;
            this.Title = this.Title.Replace("VERSION", string.Format("{0}.{1} (rev. {2})", version.Major, version.Minor, version.Revision));

            // Fills the text boxes with the paths saved in an earlier session.
            this.CalibrationFile.Text = Properties.Settings.Default.CalibrationFilePath;
            this.OutputPath.Text = Properties.Settings.Default.OutputFolder;
        }

        /// <summary>
        /// Gives only Major.Minor, so 4.0.1234.5678 becomes "4.0".
        /// </summary>
        public static string Version
        {
            get
            {
                var version = typeof(MainWindow).Assembly.GetName().Version;
                return version.Major + "." + version.Minor;
            }
        }

        private void ChooseCalibrationFile_Click(object sender, RoutedEventArgs e)
        {
            var current = Properties.Settings.Default.CalibrationFilePath;
            // Opens the dialog at the folder and file name of the saved calibration file.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                CheckFileExists = true,
                FileName = Path.GetFileName(current),
                InitialDirectory = Path.GetDirectoryName(current),
                Filter = "FENRIVIO calibration files (*.cal)|*.cal"
            };
            // ShowDialog returns a nullable bool, so both cancel (false) and null count as no
            // choice here.
            if (dialog.ShowDialog() != true)
                return;

            this.CalibrationFile.Text = dialog.FileName;
            // Saves the choice right away, so it is kept even if no processing follows.
            Properties.Settings.Default.CalibrationFilePath = dialog.FileName;
            Properties.Settings.Default.Save();
        }

        private void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            var current = Properties.Settings.Default.OutputFolder;
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // Sets a starting folder only when one was saved before.
            if (current != null) dialog.SelectedPath = current;
            var result = dialog.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK)
                return;

            this.OutputPath.Text = dialog.SelectedPath;

            Properties.Settings.Default.OutputFolder = dialog.SelectedPath;
            Properties.Settings.Default.Save();
        }

        private void AddInputFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                CheckFileExists = true,
                Multiselect = true,
                Filter = "FENRIVIO log files (*.log)|*.log"
            };

            var lastFilesPath = Properties.Settings.Default.InputFilesPath;
            // The dialog starts in the folder of the last batch only when such a folder was saved.
            if (!string.IsNullOrEmpty(lastFilesPath)) dialog.InitialDirectory = lastFilesPath;            

            if (dialog.ShowDialog() != true)
                return;

            // store the location of the selected file
            var folderName = Path.GetDirectoryName(dialog.FileName);
            // FileName is the first file of the selection, so the saved folder is the directory of
            // that file.
            Properties.Settings.Default.InputFilesPath = folderName;
            Properties.Settings.Default.Save();

            // add the selection to the list of input files
            foreach (var f in dialog.FileNames)
                InputFiles.Items.Add(f);
        }

        private void RemoveInputFile_Click(object sender, RoutedEventArgs e)
        {
            // Removes only the single selected entry. Clicking with nothing selected does nothing.
            if (InputFiles.SelectedItem != null)
                InputFiles.Items.Remove(InputFiles.SelectedItem);
        }

        private void Process_Click(object sender, RoutedEventArgs e)
        {
            MessagesDisplay.AddMessages("Loading calibration file...");
            var control = (Button)sender;
            // Keeps the button disabled for the whole run so a second run can't start. Only the
            // finished callback turns it back on.
            control.IsEnabled = false;

            // Read here on the UI thread, because the worker thread must not read WPF controls.
            var calibrationFilePath = CalibrationFile.Text;
            // Listed here on the UI thread, so the worker never reads the list box's items.
            var inputFiles = (from object f
                             in InputFiles.Items
                             select (string)f).ToList();
            var outputFolder = OutputPath.Text;

            // Set by the error callback on the worker thread and read by the finished callback on
            // the UI thread, so one or more file errors lead to a single warning at the end.
            var gotErrors = false;
            Begin(() =>
            {
                // When loading fails, the exception reaches Begin's failure callback and
                // ApplyCalibration is never called.
                var cal = Model.CalibrationFile.LoadFrom(calibrationFilePath);
                MessagesDisplay.AddMessages("Calibration file loaded.");
                FenrivioLogFile.ApplyCalibration(inputFiles, outputFolder, cal, 
                    error =>
                    {
                        gotErrors = true;
                        MessagesDisplay.AddMessages(error.Message, true);
                    }, message =>
                    {
                        MessagesDisplay.AddMessages(message);
                    }, fileCompleted => this.Dispatcher.Invoke(new Action(() => 
                        {
                            // ProcessedList is a control, so each completed file is added through
                            // the Dispatcher and not directly from the worker thread.
                            this.ProcessedList.Items.Add(fileCompleted);
                        })));
            },
            () => MessagesDisplay.AddMessages("Calibration completed!"),
            exc => MessagesDisplay.AddMessages(exc.Message, true),
            () =>
            {
                // Runs after success and after failure alike, so the button always comes back on.
                control.IsEnabled = true;
                if (gotErrors)
                {
                    MessageBox.Show("Note that there was an error calibrating at least one of the files. Please check the processed file list.", 
                        "Calibration failure", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs action on a thread-pool thread. Success runs only if action returns without
        /// throwing, and failure receives any exception. Finished runs last in every case. Each
        /// callback goes through Dispatcher.Invoke, so it runs on the UI thread while the worker
        /// waits for it to finish.
        /// </summary>
        private void Begin(Action action, Action success, Action<Exception> failure, Action finished)
        {
            ThreadPool.QueueUserWorkItem(e =>
            {
                try
                {
                    action();
                    Dispatcher.Invoke((Action)(() => success()));
                }
                catch (Exception exc)
                {
                    Dispatcher.Invoke((Action)(() => failure(exc)));
                }
                finally
                {
                    Dispatcher.Invoke((Action)(() => finished()));
                }
            });            
        }
    }
}

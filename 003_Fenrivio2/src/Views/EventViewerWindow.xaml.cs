namespace Fenrivio2.Views {
    using System;
    using System.Linq;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.IO;
    using System.Collections.ObjectModel;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using Fenrivio.Util;

    public partial class EventViewerWindow : Window {
        
        private const int MaxRowCount = 300;
        
        private bool logToFile;
        
        private static System.Object staticLock = new object();
        
        private bool enabled;
        
        private static EventViewerWindow staticInstance;
        
        private StreamWriter logFile;


        public static EventViewerWindow Instance {
            get {
                lock (staticLock) {
                    if ((staticInstance == null)) {
                        throw new System.InvalidOperationException("The Event Viewer Window has not been initialised yet.");
                    }
                    return staticInstance;
                }
            }
        }

        public static event Action ErrorLogged;

        private ViewModel viewModel = new ViewModel();
        
        private string lastTimeStamp = string.Empty;

        private object locker = new object();

        public EventViewerWindow() {
            this.InitializeComponent();
            this.logToFile = Properties.Settings.Default.LogToFile;
            staticInstance = this;
            this.DataContext = this.viewModel;
        }

        private void Window_Initialized(object sender, EventArgs e) {
            Fenrivio.FenrivioUnit.Instance.Logging += this.Fenrivio_Logging;
            PCLoggingView.StaticInstance.Logging += PCLoggingView_Logging;
            App.Logging += App_Logging;
        }
        
        private void App_Logging(LogItem logItem) {
            logItem.AddParent("DALECview");
            this.ProcessLog(logItem);
        }

        private void PCLoggingView_Logging(LogItem logItem) {
            logItem.AddParent("PCLogging");
            this.ProcessLog(logItem);
        }

        private void Fenrivio_Logging(LogItem logItem) {
            logItem.AddParent("FenrivioUnit");
            this.ProcessLog(logItem);
        }

        private void ProcessLog(LogItem li) {
            if (this.logToFile) {
                lock (locker) {
                    string timeStamp = string.Format("{0:yyyy-MM-dd}", li.Timestamp);
                    if ((timeStamp != this.lastTimeStamp)) {
                        if ((this.logFile != null)) {
                            this.logFile.Close();
                            this.logFile = null;
                        }
                        int maxLogsToKeep = 10;
                        string[] logFiles = Directory.GetFiles(".", "dalecview_*.log")
                            .OrderBy(name => File.GetLastWriteTimeUtc(name))
                            .ToArray();
                        if (logFiles.Length >= maxLogsToKeep) {
                            string deadFile = logFiles[0];
                            File.Delete(deadFile);
                        }
                        FileStream fileStream = File
                            .Open("dalecview_" + timeStamp + ".log", FileMode.Append, FileAccess.Write, FileShare.Read);
                        this.logFile = new StreamWriter(fileStream);
                        // Recorded only once the day's file is open, so a failed open is tried again.
                        this.lastTimeStamp = timeStamp;
                        if ((fileStream.Length == 0)) {
                            this.logFile.WriteLine("#Timestamp\tIsFine\tIsError\tSource\tCategory\tMessage");
                        }
                    }
                    this.logFile.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                        li.Timestamp.ToString("dd-MMM-yy HH:mm:ss.fff"),
                        li.Fine ? "FINE" : "    ",
                        li.Error ? "ERR " : "    ",
                        li.SourcePath.PadRight(20),
                        li.Category.PadRight(30),
                        li.Message));
                    if ((li.Exception != null)) {
                        logFile.WriteLine(li.Exception);
                    }
                    logFile.Flush();
                }
            }
            if (li.Error) {
                Action action = ErrorLogged;
                if (action != null) {
                    action();
                }
            }
            // Add to display
            this.Dispatcher.Invoke(new Action(() => this.AddToLog(li)));
        }

        private void AddToLog(LogItem li) {
            if (!this.enabled) {
                return;
            }
            int rowCount = this.viewModel.Rows.Count;
            if ((rowCount > MaxRowCount)) {
                this.viewModel.Rows.RemoveAt((rowCount - 1));
            }
            this.viewModel.Rows.Insert(0, new LogItemRow(li) { ShowFine = this.viewModel.ShowFine, ShowOnlyErrors = this.viewModel.ShowOnlyErrors });
        }

        private void Clear_Click(object sender, RoutedEventArgs e) {
            this.viewModel.Rows.Clear();
        }

        private void Enabled_Click(object sender, RoutedEventArgs e) {
            this.enabled = true;
        }

        private void Disabled_Click(object sender, RoutedEventArgs e) {
            this.enabled = false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            e.Cancel = true;
            this.Hide();
        }
        
        public class LogItemRow : INotifyPropertyChanged {
            
            private LogItem li;
            
            private Brush foreground;
            
            private Visibility visibility;
            
            private bool showFine;
            
            private bool showOnlyErrors;
            
            public event PropertyChangedEventHandler PropertyChanged;

            public LogItemRow(LogItem li) {
                this.li = li;
                if (li.Fine) {
                    this.foreground = li.Error ? (Brush)(this.foreground = Brushes.Bisque) : (Brush)(this.foreground = Brushes.Gray);
                }
                else {
                    this.foreground = li.Error ? (Brush)(this.foreground = Brushes.Red) : (Brush)(this.foreground = Brushes.Black);
                }
            }

            public bool IsError {
                get {
                    return this.li.Error;
                }
            }
            public Brush Foreground {
                get {
                    return this.foreground;
                }
            }

            public string SourcePath {
                get {
                    return li.SourcePath;
                }
            }

            public DateTime Timestamp {
                get {
                    return li.Timestamp;
                }
            }

            public Visibility Visibility {
                get {
                    return this.visibility;
                }
                set {
                    this.visibility = value;
                    this.Notify("Visibility", this.PropertyChanged);
                }
            }

            private void UpdateVisibility() {
                if (this.showOnlyErrors) {
                    if (!li.Error) {
                        this.Visibility = Visibility.Collapsed;
                    }
                    else if (li.Fine) {
                        this.Visibility = this.showFine ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else {
                        visibility = Visibility.Visible;
                    }
                    return;
                }
                if (this.showFine) {
                    this.Visibility = Visibility.Visible;
                    return;
                }
                if (li.Fine) {
                    this.Visibility = Visibility.Collapsed;
                    return;
                }
                this.Visibility = Visibility.Visible;
            }

            public bool ShowFine {
                get {
                    return this.showFine;
                }
                set {
                    this.showFine = value;
                    this.UpdateVisibility();
                }
            }
            public bool ShowOnlyErrors {
                get {
                    return this.showOnlyErrors;
                }
                set {
                    this.showOnlyErrors = value;
                    this.UpdateVisibility();
                }
            }

            public string Category {
                get {
                    return this.li.Category;
                }
            }

            public string Message {
                get {
                    return this.li.Message;
                }
            }

            private void Notify(string property, PropertyChangedEventHandler handler) {
                if ((handler != null)) {
                    handler(this, new PropertyChangedEventArgs(property));
                }
            }
        }

        public class ViewModel : INotifyPropertyChanged {

            private bool showFine;

            private bool showOnlyErrors;

            private ObservableCollection<LogItemRow> rows = new ObservableCollection<LogItemRow>();

            private bool enabled = true;

            public event PropertyChangedEventHandler PropertyChanged;

            public ObservableCollection<LogItemRow> Rows {
                get {
                    return this.rows;
                }
            }
            
            public bool ShowFine {
                get {
                    return showFine;
                }
                set {
                    showFine = value;
                    foreach (LogItemRow row in this.rows) {
                        row.ShowFine = value;
                    }
                    this.Notify("ShowFine", this.PropertyChanged);
                }
            }
            
            public bool ShowOnlyErrors {
                get {
                    return showOnlyErrors;
                }
                set {
                    showOnlyErrors = value;
                    foreach (LogItemRow row in this.rows) {
                        row.ShowOnlyErrors = value;
                    }
                    this.Notify("ShowOnlyErrors", this.PropertyChanged);
                }
            }
            public bool Enabled {
                get {
                    return this.enabled;
                }
                set {
                    this.enabled = value;
                    this.Notify("Enabled", this.PropertyChanged);
                }
            }

            private void Notify(string property, PropertyChangedEventHandler handler) {
                if ((handler != null)) {
                    handler(this, new PropertyChangedEventArgs(property));
                }
            }
        }
    }
}

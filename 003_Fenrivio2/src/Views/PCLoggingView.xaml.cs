namespace Fenrivio2.Views {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Fenrivio.Util;
    using Fenrivio.IO;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using Fenrivio2.Model;
    using Fenrivio.Views;

    public partial class PCLoggingView : UserControl {
        
        private static PCLoggingView staticInstance;
        
        public event LogHandler Logging {
            add {
                this.logger.Logging += value;
            }
            remove {
                this.logger.Logging -= value;
            }
        }

        private Logger logger = new Logger();

        private ViewModel viewModel = new ViewModel();

        
        public PCLoggingView() {
            this.InitializeComponent();
            staticInstance = this;
            this.logger.Source = this;
            this.viewModel.RemoveFileWriterCommand = new ActionCommand(
                x => this.viewModel.SelectedFileWriterViewModel != null,
                x => RemoveFileLogger(null, null));
            this.viewModel.RemoveNetworkWriterCommand = new ActionCommand(
                x => this.viewModel.SelectedNetworkWriter != null,
                x => RemoveNetworkLogger(null, null));
        }

        private void UserControl_Initialized(object sender, EventArgs e) {
            this.DataContext = this.viewModel;
        }

        public static PCLoggingView StaticInstance {
            get {
                return staticInstance;
            }
        }
        
        private void AddFileLogger(object sender, RoutedEventArgs e) {
            FileLoggerConfigWindow dlg = new FileLoggerConfigWindow();
            if (dlg.ShowDialog() == false) {
                return;
            }
            var data = dlg.Data;
            MessagesDisplay.AddMessages("Setting up file logger...");
            ThreadPooling.QueueUserWorkItem(() => {
                try {
                    FileWriter fileWriter = new FileWriter() {
                        Location = data.IsAutoMode ? data.PathSpec : data.FileSpec,
                        IsAutoMode = data.IsAutoMode,
                        FileSpec = data.FileSpec,
                        FileSuffix = data.FileSuffix,
                        IsSZA = data.IsSZA,
                        PathSpec = data.PathSpec,
                        SZAStart = data.SZAStart,
                        SZAStop = data.SZAStop,
                        UTCStart = data.UTCStart,
                        UTCStop = data.UTCStop
                    };
                    long instance = fileWriter.Instance;
                    fileWriter.Logging += logItem => FileWriter_Logging(instance, logItem);
                    fileWriter.Activated += source => FileWriter_Activated(instance, source);
                    fileWriter.Deactivated += source => FileWriter_Deactivated(instance, source);
                    fileWriter.Prepare();
                    Fenrivio.FenrivioUnit.Instance.AddWriter(fileWriter);
                    this.Dispatcher.Invoke(new Action(() => {
                        this.viewModel.FileWriters.Add(new WriterViewModel(fileWriter));
                    }));
                    MessagesDisplay.AddMessages("File logger successfully initialised");
                }
                catch (Exception ex) {
                    MessagesDisplay.AddMessages("File logger could not initialise", true);
                    this.logger.LogError("FileLoggerInitFailure", ex);
                }
            });
        }

        private void FileWriter_Deactivated(long instance, string source) {
            this.logger.Log("FileLoggerDeactivated_" + instance, "Reason was '" + source + "'");
            MessagesDisplay.AddMessages("File logger deactivated (reason " + source + ")");
        }

        private void FileWriter_Activated(long instance, string source) {
            this.logger.Log("FileLoggerActivated_" + instance, "Reason was '" + source + "'");
            MessagesDisplay.AddMessages("File logger activated (reason " + source + ")");
        }

        private void FileWriter_Logging(long instance, LogItem logItem) {
            logItem.AddParent("FileWriter_" + instance);
            this.logger.Log(logItem);
        }

        private void RemoveFileLogger(object sender, RoutedEventArgs e) {
            var vm = this.viewModel.SelectedFileWriterViewModel;
            if (vm != null) {
                Fenrivio.FenrivioUnit.Instance.RemoveWriter(vm.Writer);
                this.viewModel.FileWriters.Remove(vm);
                var fw = vm.Writer;
                var instance = fw.Instance;
                fw.Logging += logItem => this.FileWriter_Logging(instance, logItem);
                fw.Activated += source => this.FileWriter_Activated(instance, source);
                fw.Deactivated += source => this.FileWriter_Deactivated(instance, source);
                vm.Dispose();
            }
        }

        private void AddNetworkLogger(object sender, RoutedEventArgs e) {
            NetworkLoggerDialogue dlg = new NetworkLoggerDialogue();
            if (dlg.ShowDialog() == false) {
                return;
            }
            MessagesDisplay.AddMessages("Setting up network logger...");
            ThreadPooling.QueueUserWorkItem(() => {
                try {
                    UDPWriter writer = new UDPWriter() {
                        Location = string.Format("{0}:{1}", dlg.Host, dlg.Port),
                        Interval = dlg.PulsePeriod
                    };
                    writer.Prepare();
                    writer.Logging += this.Writer_Logging;
                    Fenrivio.FenrivioUnit.Instance.AddWriter(writer);
                    this.Dispatcher.Invoke(new Action(() => {
                        this.viewModel.NetworkWriters.Add(writer);
                    }));
                    MessagesDisplay.AddMessages("Network logger successfully initialised.");
                }
                catch (Exception ex) {
                    MessagesDisplay.AddMessages("Network logger could not initialise.", true);
                    this.logger.LogError("NetworkLoggerInitFailure", ex);
                }
            });
        }

        private void Writer_Logging(LogItem logItem) {
            logItem.AddParent("UDPWriter");
            this.logger.Log(logItem);
        }
        
        private void RemoveNetworkLogger(object sender, RoutedEventArgs e) {
            FenrivioWriter writer = this.viewModel.SelectedNetworkWriter;
            if (writer != null) {
                Fenrivio.FenrivioUnit.Instance.RemoveWriter(writer);
                this.viewModel.NetworkWriters.Remove(writer);
                writer.Dispose();
            }
        }
        
        public class ViewModel : INotifyPropertyChanged {

            private bool isEnabled;

            private ObservableCollection<WriterViewModel> fileWriters = new ObservableCollection<WriterViewModel>();

            private ObservableCollection<FenrivioWriter> networkWriters = new ObservableCollection<FenrivioWriter>();

            private WriterViewModel selectedFileWriter;

            private FenrivioWriter selectedNetworkWriter;

            private bool addWriterEnabled = true;

            private bool addNetworkEnabled = true;

            public event PropertyChangedEventHandler PropertyChanged;
            
            public bool IsEnabled {
                get {
                    return this.isEnabled;
                }
                set {
                    this.isEnabled = value;
                    this.Notify("IsEnabled", this.PropertyChanged);
                }
            }

            public ObservableCollection<WriterViewModel> FileWriters {
                get {
                    return this.fileWriters;
                }
            }
            public WriterViewModel SelectedFileWriterViewModel {
                get {
                    return this.selectedFileWriter;
                }
                set {
                    this.selectedFileWriter = value;
                    this.Notify("SelectedFileWriterViewModel", this.PropertyChanged);
                    this.RemoveFileWriterCommand.Refresh();
                }
            }

            public ObservableCollection<FenrivioWriter> NetworkWriters {
                get {
                    return this.networkWriters;
                }
            }
            public FenrivioWriter SelectedNetworkWriter {
                get {
                    return this.selectedNetworkWriter;
                }
                set {
                    this.selectedNetworkWriter = value;
                    this.Notify("SelectedNetworkWriter", this.PropertyChanged);
                    this.RemoveNetworkWriterCommand.Refresh();
                }
            }

            public ActionCommand RemoveFileWriterCommand { get; set; }
            public ActionCommand RemoveNetworkWriterCommand { get; set; }

            public bool AddWriterEnabled {
                get {
                    return this.addWriterEnabled;
                }
                set {
                    this.addWriterEnabled = value;
                    this.Notify("AddWriterEnabled", this.PropertyChanged);
                }
            }
            public bool AddNetworkEnabled {
                get {
                    return this.addNetworkEnabled;
                }
                set {
                    this.addNetworkEnabled = value;
                    this.Notify("AddNetworkEnabled", this.PropertyChanged);
                }
            }

            private void Notify(string name, PropertyChangedEventHandler handler) {
                if ((handler != null)) {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }
    }
}

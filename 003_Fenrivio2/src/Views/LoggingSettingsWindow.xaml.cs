/*
 * Dialog that exposes two bindable path strings through its nested VM. On OK it saves the
 * application's default settings and closes with DialogResult true. The VM is created with the
 * window and made the DataContext in the constructor, so callers can read it through ViewModel
 * once the dialog returns.
 */
namespace Fenrivio2.Views
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    public partial class LoggingSettingsWindow : Window
    {
        public VM ViewModel => this.viewModel;
        VM viewModel = new VM();

        public LoggingSettingsWindow()
        {
            this.InitializeComponent();
            this.DataContext = this.viewModel;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Only Properties.Settings.Default is saved here; the VM's two path values are not
            // copied into it by this code.
            Properties.Settings.Default.Save();
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Each setter raises PropertyChanged on every assignment, so bindings refresh even when a
        /// value is set to itself.
        /// </summary>
        public class VM : INotifyPropertyChanged
        {
            private string internalFilePath;
            private string pcRecordingPaths;


            public event PropertyChangedEventHandler PropertyChanged;


            public string InternalFilePath
            {
                get { return this.internalFilePath; }
                set
                {
                    this.internalFilePath = value;
                    this.Notify("InternalFilePath", this.PropertyChanged);
                }
            }

            public string PCRecordingPaths
            {
                get { return this.pcRecordingPaths; }
                set
                {
                    this.pcRecordingPaths = value;
                    this.Notify("PCRecordingPaths", this.PropertyChanged);
                }
            }


            private void Notify(string name, PropertyChangedEventHandler handler)
            {
                if (handler != null) handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

/*
 * Shows the sun's azimuth and zenith from each arriving FenrivioRecord as text with one decimal
 * and a degree sign, plus an arrow showing whether the zenith is rising. It listens to
 * FenrivioUnit.Instance for records, connection state and mode. Losing the connection disables the
 * view and blanks the angles, and Idle mode also blanks them. Loaded applies the current
 * connection state at once, so a view shown mid-session starts in the right state.
 */
using Fenrivio;
using System.Windows;

namespace Fenrivio2.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.ComponentModel;

    /// <summary>
    /// Interaction logic for SolarPositionView.xaml
    /// </summary>
    public partial class SolarPositionView : UserControl
    {
        /// <summary>
        /// Placeholder text used at start, after Clear, and for any NaN angle.
        /// </summary>
        private const string BlankAngle = "-.-°";

        private ViewModel viewModel = new ViewModel();

        /// <summary>
        /// The DataContext is set here, before Loaded subscribes, so bindings first show the
        /// placeholders.
        /// </summary>
        public SolarPositionView()
        {
            InitializeComponent();

            this.DataContext = viewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FenrivioUnit.Instance.RecordArrived += FenrivioUnit_RecordArrived;
            FenrivioUnit.Instance.ConnectionStateChanged += FenrivioUnit_ConnectionStateChanged;
            FenrivioUnit.Instance.ModeChanged += FenrivioUnit_ModeChanged;

            // The events report only later changes, so the current state is pushed through the
            // handler once. Without this, a view loaded while connected would stay disabled until
            // the next change.
            FenrivioUnit_ConnectionStateChanged(FenrivioUnit.Instance.ConnectionState);
        }

        private void FenrivioUnit_ModeChanged(FenrivioMode value)
        {
            // Idle keeps the connection but stops records, so the last angles would otherwise
            // stay on screen as if current.
            if (value == FenrivioMode.Idle)
                Clear();
        }

        private void FenrivioUnit_ConnectionStateChanged(FenrivioConnectionState value)
        {
            // Every state other than Connected disables the view and blanks the angles.
            switch (value)
            {
                case FenrivioConnectionState.Connected:
                    viewModel.IsEnabled = true;
                    break;

                default:
                    viewModel.IsEnabled = false;
                    Clear();
                    break;
            }
        }

        #region Data Handling

        private void FenrivioUnit_RecordArrived(FenrivioRecord value)
        {
            // NaN means no angle is available. Example: 123.456 is shown as "123.5°".
            viewModel.SunAzimuth = float.IsNaN(value.SunAzimuth) ? BlankAngle : string.Format("{0:0.0}°", value.SunAzimuth);
            viewModel.SunZenith = float.IsNaN(value.SunZenith) ? BlankAngle : string.Format("{0:0.0}°", value.SunZenith);

            // ZenithRising is read from the unit, not the record. Null shows no arrow, true shows
            // up and false shows down.
            var movement = FenrivioUnit.Instance.ZenithRising;
            if (movement == null)
                viewModel.ZenithMovement = string.Empty;
            else if ((bool)movement)
                viewModel.ZenithMovement = "↑";
            else
                viewModel.ZenithMovement = "↓";
        }

        /// <summary>
        /// Resets every displayed value to its no-data form; it does not change IsEnabled.
        /// </summary>
        private void Clear()
        {
            viewModel.SunAzimuth = BlankAngle;
            viewModel.SunZenith = BlankAngle;
            viewModel.ZenithMovement = string.Empty;
        }

        #endregion



        /// <summary>
        /// The angles start as the placeholder. ZenithMovement starts null, which a text binding
        /// shows as empty. Each setter notifies on every assignment.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private bool isEnabled;
            private string sunZenith = BlankAngle;
            private string sunAzimuth = BlankAngle;
            private string zenithMovement;

            public bool IsEnabled
            {
                get { return this.isEnabled; }
                set
                {
                    this.isEnabled = value;
                    this.Notify("IsEnabled");
                }
            }

            public string SunZenith
            {
                get { return this.sunZenith; }
                set
                {
                    this.sunZenith = value;
                    this.Notify("SunZenith");
                }
            }

            public string SunAzimuth
            {
                get { return this.sunAzimuth; }
                set
                {
                    this.sunAzimuth = value;
                    this.Notify("SunAzimuth");
                }
            }

            public string ZenithMovement
            {
                get { return this.zenithMovement; }
                set
                {
                    this.zenithMovement = value;
                    this.Notify("ZenithMovement");
                }
            }


            private void Notify(string property)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(property));
            }


        }
    }
}

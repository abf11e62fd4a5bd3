/*
 * Motor control panel. A nested view model holds the display strings and flags the markup binds
 * to. When the control loads, it subscribes to events on the FenrivioUnit singleton and syncs
 * itself to the current connection state. Incoming records and status updates refresh the angle
 * text, and a changed config file sets the auto-tracking flag and the step labels. The two buttons
 * issue moves and the checkbox sends the tracking setting, with progress reported through
 * MessagesDisplay.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Fenrivio;

namespace Fenrivio2.Views
{
    public partial class MotorControlView
    {
        public class ViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private bool isEnabled;
            /// <summary>
            /// True only while the connection state is exactly Connected.
            /// </summary>
            public bool IsEnabled { get { return isEnabled; } set { isEnabled = value; Notify("IsEnabled"); } }

            /// <summary>
            /// Starts with the same text as BlankDegrees, so a freshly loaded panel looks the same
            /// as a cleared one.
            /// </summary>
            private string relaz = "-.-°";
            public string Relaz { get { return relaz; } set { relaz = value; Notify("Relaz"); } }

            private string gearPosition = "-.-°";
            public string GearPosition { get { return gearPosition; } set { gearPosition = value; Notify("GearPosition"); } }

            private bool autoAzimuthTracking;
            public bool AutoAzimuthTracking { get { return autoAzimuthTracking; } set { autoAzimuthTracking = value; Notify("AutoAzimuthTracking"); } }

            /// <summary>
            /// These defaults remain until a config file supplies MOTOR_INCREMENTAL_STEP.
            /// </summary>
            private string backLabel = "<";
            public string BackLabel { get { return backLabel; } set { backLabel = value; Notify("BackLabel"); } }

            private string forwardLabel = ">";
            public string ForwardLabel { get { return forwardLabel; } set { forwardLabel = value; Notify("ForwardLabel"); } }

            private void Notify(string property)
            {
                var ev = PropertyChanged;
                if (ev != null)
                    ev(this, new PropertyChangedEventArgs(property));
            }
        }

        private const string BlankDegrees = "-.-°";

        ViewModel viewModel = new ViewModel();

        public MotorControlView()
        {
            InitializeComponent();

            DataContext = viewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached at Loaded rather than in the constructor.
            FenrivioUnit.Instance.ConnectionStateChanged += new Action<FenrivioConnectionState>(Fenrivio_ConnectionStateChanged);
            FenrivioUnit.Instance.RecordArrived += new Action<FenrivioRecord>(FenrivioUnit_RecordArrived);
            FenrivioUnit.Instance.FenrivioConfigFileChanged += new Action<FenrivioConfigFile>(FenrivioUnit_FenrivioConfigFileChanged);
            FenrivioUnit.Instance.ModeChanged += new Action<FenrivioMode>(FenrivioUnit_ModeChanged);
            FenrivioUnit.Instance.FenrivioStatusChanged += new Action<FenrivioStatus>(Fenrivio_FenrivioStatusChanged);
            // Applying the current state straight away keeps the panel correct if the unit was
            // already connected before the view loaded.
            Fenrivio_ConnectionStateChanged(FenrivioUnit.Instance.ConnectionState);
        }

        //
        // Private parts
        //

        void Fenrivio_FenrivioStatusChanged(FenrivioStatus value)
        {
            // Status updates change only the gear position; for example, 12.345 shows as "12.3°".
            viewModel.GearPosition = String.Format("{0:0.0}°", value.CurrentPosition);
        }

        private void Fenrivio_ConnectionStateChanged(FenrivioConnectionState value)
        {
            // Every state other than Connected, including states part way through connecting or
            // disconnecting, disables the panel and blanks both angles.
            switch (value)
            {
                case FenrivioConnectionState.Connected:
                    viewModel.IsEnabled = true;
                    break;
                default:
                    viewModel.IsEnabled = false;
                    Clear(true);
                    break;
            }
        }

        private void FenrivioUnit_ModeChanged(FenrivioMode value)
        {
            // Going idle blanks only the relative azimuth and keeps the last known gear position.
            if (value == FenrivioMode.Idle)
                Clear(false);
        }

        private void FenrivioUnit_RecordArrived(FenrivioRecord value)
        {
            // NaN shows as "-°" instead of "NaN°", which is distinct from the "-.-°" shown when
            // cleared.
            viewModel.Relaz = float.IsNaN(value.RelativeSolarAzimuth) ? "-°" : String.Format("{0:0.0}°", value.RelativeSolarAzimuth);
            viewModel.GearPosition = String.Format("{0:0.0}°", value.GearPosition);
        }

        private void FenrivioUnit_FenrivioConfigFileChanged(FenrivioConfigFile config)
        {
            config.TryGetVariable("AUTO_RELAZ", (bool value) => { viewModel.AutoAzimuthTracking = value; });
            // The step is printed with no decimals, so a step of 5 gives the labels "-5°" and
            // "+5°".
            config.TryGetVariable("MOTOR_INCREMENTAL_STEP", (float steps) => 
            {
                viewModel.BackLabel = String.Format("-{0:0}°", steps);
                viewModel.ForwardLabel = String.Format("+{0:0}°", steps);
            });
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            MessagesDisplay.AddMessages("Moving anticlockwise...");

            // The arguments are a success callback, a failure callback and a direction. The
            // "Moving" message appears at once, before any callback. Only the failure message
            // passes true as a second argument.
            FenrivioUnit.Instance.Move
            (
                () => { MessagesDisplay.AddMessages("Moved issued."); },
                (Exception exc) => { MessagesDisplay.AddMessages("Problem moving.", true); },
                FenrivioDirection.AntiClockwise
            );
        }

        private void ForwardClick(object sender, RoutedEventArgs e)
        {
            MessagesDisplay.AddMessages("Moving clockwise...");

            FenrivioUnit.Instance.Move
            (
                () => { MessagesDisplay.AddMessages("Move issued."); },
                (Exception exc) => { MessagesDisplay.AddMessages("Problem moving.", true); },
                FenrivioDirection.Clockwise
            );
        }

        private void Clear(bool fully)
        {
            // A full clear, used on disconnect, also blanks the gear position; a partial clear,
            // used on idle, leaves it.
            viewModel.Relaz = BlankDegrees;
            if (fully)
                viewModel.GearPosition = BlankDegrees;
        }

        private void AutoAzimuth_CheckedChange(object sender, RoutedEventArgs e)
        {
            // Passes the view model's current flag together with three callbacks: one announces
            // the apply, one reports success and one reports failure. The exception is not shown
            // to the user.
            FenrivioUnit.Instance.SetAutoAzimuthTracking
            (
                viewModel.AutoAzimuthTracking,
                () => { MessagesDisplay.AddMessages("Applying config..."); },
                () => { MessagesDisplay.AddMessages("Apply success!"); },
                (Exception exc) => { MessagesDisplay.AddMessages("Apply failure", true); }
            );
        }
    }
}

/*
 * Shows GPS status, meaning a connection flag, UTC date and time, and latitude and longitude, by
 * binding a nested view model that is updated from FenrivioUnit.Instance events. The control
 * subscribes to record, connection-state and mode events when loaded. Each record overwrites the
 * timestamp and coordinates, while going idle or disconnecting resets them to dash placeholders.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Fenrivio;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for GPSStatusView.xaml
    /// </summary>
    public partial class GPSStatusView: UserControl
    {
        #region Viewmodel class
        public class ViewModel: INotifyPropertyChanged
        {
            #region Constants
            /// <summary>
            /// Placeholder texts shown while no timestamp or position is available, both at start
            /// and after a reset.
            /// </summary>
            const string BlankDate = "--/--/----";
            const string BlankTime = "--:--:--";
            const string BlankCoordConstant = "-°-.----' -";
            #endregion

            bool isConnected;
            public bool IsConnected { get { return this.isConnected; } set { this.isConnected = value; this.Notify("IsConnected"); } }

            string utcDate = BlankDate;
            public string UTCDate { get { return this.utcDate; } }
            string utcTime = BlankTime;
            public string UTCTime { get { return this.utcTime; } }
            /// <summary>
            /// DateTime.MinValue is the reset sentinel that gives the blank placeholders; any other
            /// value is formatted as day/month/year and 24-hour time, with separators taken from
            /// the current culture because '/' and ':' depend on the culture in custom formats.
            /// </summary>
            internal void SetUtcTimestamp(DateTime timestamp)
            {
                this.utcDate = timestamp == DateTime.MinValue ? BlankDate : timestamp.ToString("dd/MM/yyyy");
                this.utcTime = timestamp == DateTime.MinValue ? BlankTime : timestamp.ToString("HH:mm:ss");
                this.Notify("UTCDate");
                this.Notify("UTCTime");
            }

            string latitude = BlankCoordConstant;
            public string Latitude { get { return this.latitude; } }
            string longitude = BlankCoordConstant;
            public string Longitude { get { return this.longitude; } }
            /// <summary>
            /// A missing value resets both strings to the placeholder; otherwise each axis uses its
            /// own ToString, and both names are notified in either case.
            /// </summary>
            internal void SetCoordinates(Coordinates? coords)
            {
                if (coords.HasValue)
                {
                    this.latitude = coords.Value.Latitude.ToString();
                    this.longitude = coords.Value.Longitude.ToString();
                }
                else
                {
                    this.latitude = BlankCoordConstant;
                    this.longitude = BlankCoordConstant;
                }
                this.Notify("Latitude");
                this.Notify("Longitude");
            }

            /// <summary>
            /// SOG and COG start with placeholder text; their setters raise no PropertyChanged.
            /// </summary>
            string sog = "-.- Kts";
            public string SOG { get { return this.sog; } set { this.sog = value; } }

            string cog = "-°";
            public string COG { get { return this.cog; } set { this.cog = value; } }

            #region INotifyPropertyChanged implementation
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            private void Notify(string property)
            { if (this.PropertyChanged != null) this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property)); }
            #endregion

        }
        #endregion

        #region ViewModel
        ViewModel viewModel = new ViewModel();
        #endregion

        #region Public interface
        public GPSStatusView()
        {
            this.InitializeComponent();

            // DataContext for binding GUI to ViewModel
            this.DataContext = this.viewModel;
        }
        #endregion

        #region Events Handling
        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FenrivioUnit.Instance.RecordArrived += FenrivioUnit_RecordArrived;
            FenrivioUnit.Instance.ConnectionStateChanged += FenrivioUnit_ConnectionStateChanged;
            FenrivioUnit.Instance.ModeChanged += FenrivioUnit_ModeChanged;

        }

        /// <summary>
        /// Only the Idle mode clears the display; other modes leave the last values shown.
        /// </summary>
        void FenrivioUnit_ModeChanged(Fenrivio.FenrivioMode value)
        { if (value == FenrivioMode.Idle) this.Clear(); }

        void FenrivioUnit_ConnectionStateChanged(Fenrivio.FenrivioConnectionState value)
        {
            // IsConnected is true only for Connected; of the other states only Disconnected also
            // clears the values, and any other leaves them in place.
            this.viewModel.IsConnected = (value == FenrivioConnectionState.Connected);
            if (value == FenrivioConnectionState.Disconnected)
                this.Clear();
        }

        void FenrivioUnit_RecordArrived(Fenrivio.FenrivioRecord value)
        {
            // Each record overwrites both timestamp and position; a UTCTime equal to
            // DateTime.MinValue blanks the date and time.
            this.viewModel.SetUtcTimestamp(value.UTCTime);
            this.viewModel.SetCoordinates(value.Coordinates);
        }

        /// <summary>
        /// Resets through the same setters with their sentinel values, so the bound fields revert
        /// to placeholders and are notified.
        /// </summary>
        void Clear()
        {
            this.viewModel.SetUtcTimestamp(DateTime.MinValue);
            this.viewModel.SetCoordinates(null);
        }

        #endregion

    }
}

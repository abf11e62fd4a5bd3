namespace Fenrivio2.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using Fenrivio;
    using System;
    using Fenrivio2.Properties;

    public partial class OperationView : UserControl
    {
        ///<summary>View model to bind to.</summary>
        private ViewModel viewModel = new ViewModel();
        ///<summary>Saved connection status.</summary>
        private FenrivioConnectionState fenrivioConnectionState;

        private object locked = new Object();

        /// <summary>Default ctor.</summary>
        public OperationView()
        {
            // InitializeComponent must run first: it assigns the named elements, so
            // ErrorsIndication would still be null before it.
            InitializeComponent();

            // modify the visibility of the Errors box
            if (Settings.Default.Verbose)
                ErrorsIndication.Visibility = Visibility.Visible;

            // data context
            this.DataContext = viewModel;
        }

        // Setup events
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // events
            EventViewerWindow.ErrorLogged += EventViewerWindow_ErrorLogged;
            // Subscribing and then calling the handler with the current state keeps the view in
            // step even if the unit connected before this control loaded. Subscribing first means
            // a change that lands between the two calls is not lost.
            FenrivioUnit.Instance.ConnectionStateChanged += Fenrivio_ConnectionStateChanged;
            Fenrivio_ConnectionStateChanged(FenrivioUnit.Instance.ConnectionState);
            FenrivioUnit.Instance.ModeChanged += Fenrivio_ModeChanged;
            // ModeChanged is handled the same way, so the Start/Stop caption and enable state
            // match the unit's mode as soon as the control appears.
            Fenrivio_ModeChanged(FenrivioUnit.Instance.Mode);
        }

        // Error reported so update cues
        private void EventViewerWindow_ErrorLogged()
        {
            // This only raises the flag. The red text is seen only when Verbose made its
            // surrounding Grid visible in the constructor.
            viewModel.HasErrors = true;
        }

        /// <summary>Connection state changed so update caption on Connect button.</summary>
        private void Fenrivio_ConnectionStateChanged(FenrivioConnectionState value)
        {
            // Kept so that ConnectDisconnect_Click can decide between connecting and disconnecting
            // without asking the unit again.
            fenrivioConnectionState = value;
            switch (value)
            {
                case FenrivioConnectionState.Connected:
                    MessagesDisplay.AddMessages("Connected!");
                    viewModel.ConnectDisconnectLabel = "Disconnect";
                    viewModel.IsConnected = true;
                    viewModel.IsConnectDisconnectEnabled = true;
                    break;
                case FenrivioConnectionState.Connecting:
                    MessagesDisplay.AddMessages("Connecting...");
                    viewModel.ConnectDisconnectLabel = "Connecting...";
                    viewModel.IsConnected = false;
                    viewModel.IsConnectDisconnectEnabled = false;
                    break;
                case FenrivioConnectionState.Disconnected:
                    MessagesDisplay.AddMessages("Disconnected!");
                    viewModel.ConnectDisconnectLabel = "Connect";
                    viewModel.IsConnected = false;
                    viewModel.IsConnectDisconnectEnabled = true;
                    break;
                case FenrivioConnectionState.Disconnecting:
                    MessagesDisplay.AddMessages("Disconnecting...");
                    viewModel.ConnectDisconnectLabel = "Disconnecting...";
                    viewModel.IsConnected = false;
                    viewModel.IsConnectDisconnectEnabled = false;
                    break;
            }
            // IsReady and CanManageFiles both depend on IsConnected, so the mode-driven values are
            // refreshed after every connection change.
            Fenrivio_ModeChanged(FenrivioUnit.Instance.Mode);
        }

        /// <summary>Pressed Connect button to do the right thing.</summary>
        private void ConnectDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // The Connecting and Disconnecting states fall through and do nothing. The button is
            // disabled in those states in any case.
            switch (fenrivioConnectionState)
            {
                case FenrivioConnectionState.Disconnected:
                    Connect();
                    break;
                case FenrivioConnectionState.Connected:
                    Disconnect();
                    break;
            }
        }

        // Perform the connect function
        private void Connect()
        {
            // Settings are copied onto the unit on every connect, so edits made in the connection
            // settings window apply to the next attempt.
            FenrivioUnit.Instance.TcpLocation = Settings.Default.TcpLocation;
            FenrivioUnit.Instance.IsSerialGateway = Settings.Default.IsSerialGateway;
            FenrivioUnit.Instance.PortName = Settings.Default.PortName;
            // A connection mode other than RS232 or Tcp starts no connection and shows no
            // message.
            switch (Settings.Default.ConnectionMode)
            {
                case Fenrivio.FenrivioConnectionMode.RS232:
                    FenrivioUnit.Instance.OpenSerial(
                        success: () =>
                        {
                            // Runs the post-connect checks and the orientation prompt.
                            OnSuccess();
                        },
                        failure: (exc) =>
                        {
                            OnConnectionFailure(exc);
                        }
                    );
                    break;
                case Fenrivio.FenrivioConnectionMode.Tcp:
                    FenrivioUnit.Instance.OpenTCP(
                        success: () =>
                        {
                            OnSuccess();
                        },
                        failure: (exc) =>
                        {
                            OnConnectionFailure(exc);
                        }
                    );
                    break;
            }
        }

        // On a successful connet ion verify things
        // are going ok
        private void OnSuccess()
        {
            // check for at least minimum variables
            int variables = FenrivioUnit.Instance.FenrivioConfigFile.VariableCount;
            // Five or fewer variables trigger the warning. With a count of 1 the plural suffix is
            // empty, giving "Only 1 variable were detected".
            if(variables <= 5)
            {
                MessageBox.Show(
                    String.Format("Only {0} variable{1} were detected in the 'fenrivio.conf' file even after attempting to regenerating it. The program will attempt to continue however the FENRIVIO may need technical intervention via its console.", variables,(variables == 1?"":"s")), 
                    "Problem with 'fenrivio.conf' file", 
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk
                );
            }
            // Prompt operator for state
            while(true)
            {
                // Status is read again on each pass. If the unit is already in any mode other than
                // Idle, the orientation question is skipped altogether.
                var status = FenrivioUnit.Instance.FenrivioStatus;
                if(status.Mode != Fenrivio.FenrivioMode.Idle)
                    break;
                // The position is shown to one decimal place, so 179.96 is displayed as "180.0°".
                MessageBoxResult result = MessageBox.Show(
                    String.Format("Is the FENRIVIO Lu sensor positioned {0:0.0}° relative to the gymbal yoke insert?",status.CurrentPosition),
                    "FENRIVIO Sensor Geometry",
                    MessageBoxButton.YesNo
                );
                if(result == MessageBoxResult.Yes)
                    break;
                // Choosing Cancel here goes back round the loop and asks the orientation question
                // again with a freshly read position. Only Yes or OK leaves the loop.
                result = MessageBox.Show(
                    "Please move FENRIVIO Lu Sensor to 180° relative to gymbal yoke insert and press Ok.",
                    "Reset Gear Position",
                    MessageBoxButton.OKCancel
                );
                if(result == MessageBoxResult.OK)
                {
                    // The loop ends as soon as ResetPos is issued, without waiting for it to
                    // finish. Only a failure is reported to the operator.
                    FenrivioUnit.Instance.ResetPos(
                        success: () => { },
                        failure: (ex) => { MessageBox.Show("ResetPos failed: \"" + ex.Message + "\""); }
                    );
                    break;
                }
            }
        }

        // Report a failed connection attempt
        private void OnConnectionFailure(Exception exc)
        {
            // message box
            MessageBox.Show(
                "Failed to connect to the FENRIVIO sensor head. Please check connections and/or settings and try again.",
                "Connection failure",
                MessageBoxButton.OK,
                MessageBoxImage.Hand
            );
        }

        // Perform the disconnect function
        private void Disconnect()
        {
            FenrivioUnit.Instance.CloseConnection();
        }

        // On start/stop button click work with Fenrivio object
        private void StartStop_Click(object sender, RoutedEventArgs e)
        {
            // A click in any mode other than Idle or Running does nothing.
            switch (FenrivioUnit.Instance.Mode)
            {
                case Fenrivio.FenrivioMode.Idle:
                    // Setting IsReady to false disables the button until Fenrivio_ModeChanged sets it
                    // back to true. On failure the mode is refreshed by hand to restore the
                    // caption and enable state.
                    viewModel.StartStopLabel = "Starting...";
                    MessagesDisplay.AddMessages("Start issued...");
                    viewModel.IsReady = false;
                    FenrivioUnit.Instance.Start(success: () =>
                    {
                        MessagesDisplay.AddMessages("Started!");
                    }, failure: (ex) =>
                    {
                        MessagesDisplay.AddMessages("Start failed!", true);
                        Fenrivio_ModeChanged(FenrivioUnit.Instance.Mode);
                    });
                    break;
                case Fenrivio.FenrivioMode.Running:
                    viewModel.StartStopLabel = "Stopping...";
                    MessagesDisplay.AddMessages("Stop issued...");
                    viewModel.IsReady = false;
                    FenrivioUnit.Instance.Stop(success: () =>
                    {
                        MessagesDisplay.AddMessages("Stopped!");
                    },failure: (ex) =>
                    {
                        MessagesDisplay.AddMessages("Stop failed!", true);
                        Fenrivio_ModeChanged(FenrivioUnit.Instance.Mode);
                    });
                    break;
            }
        }

        /// <summary>Mode way tot he control changed by the Fenrivio so
        /// update the user.</summary>
        private void Fenrivio_ModeChanged(FenrivioMode value)
        {
            // The argument is not used; the mode is read from the unit.
            // In any other mode, IsReady and the caption keep whatever values they had before,
            // such as "Starting...".
            switch (FenrivioUnit.Instance.Mode)
            {
                case Fenrivio.FenrivioMode.Idle:
                    viewModel.IsReady = true;
                    viewModel.StartStopLabel = "Start";
                    break;
                case Fenrivio.FenrivioMode.Running:
                    viewModel.IsReady = true;
                    viewModel.StartStopLabel = "Stop";
                    break;
            }
            // CanManageFiles has no setter of its own and depends on IsReady, so it is re-notified
            // after IsReady is set, on every mode change.
            viewModel.UpdateCanManageFiles();
        }

        /// <summary>View of events.</summary>
        private void LogConsoleDisplay_Click(object sender, RoutedEventArgs e)
        {
            EventViewerWindow.Instance.Show();
            EventViewerWindow.Instance.Focus();
            EventViewerWindow.Instance.BringIntoView();
            // Opening the log acknowledges the errors and hides the indicator until the next
            // ErrorLogged.
            viewModel.HasErrors = false;
        }

        // Display connect settings window
        private void AdjustConnectionSettings(object sender, RoutedEventArgs e)
        {
            ConnectionSettingsWindow window = new ConnectionSettingsWindow();
            window.ShowDialog();
        }

        // Open the manage files window
        private void ManageFiles_Click(object sender, RoutedEventArgs e)
        {
            // The link to this window is enabled only while CanManageFiles is true, meaning
            // connected, ready and Idle.
            DownloadWindow window = new DownloadWindow();
            window.ShowDialog();
        }

        /// <summary>Internal view model.</summary>
        private class ViewModel : INotifyPropertyChanged
        {
            /// <summary>INotifyProperty required.</summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>Backing field for Connect/Disconnect button.</summary>
            private string connectDisconnectLabel = "Connect";

            /// <summary>Backing field fo Connect/Disconnect enable status.</summary>
            private bool isConnectDisconnectEnabled = true;

            /// <summary>Backing fiedld for StartStop button.</summary>
            private string startStopLabel = "Start";

            /// <summary>Is connected.</summary>
            private bool isConnected = false;

            /// <summary>Is ready.</summary>
            private bool isReady = false;

            /// <summary>Is Download available.</summary>
            private bool isDownloadEnabled = false;

            /// <summary>Has errors.</summary>
            private bool hasErrors = false;

            /// <summary>Notify helper.</summary>
            private void Notify(string property)
            {
                // The event is null while nothing has subscribed, such as before the DataContext
                // binds.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
            }

            /// <summary>Exposed connect/disconnect caption.</summary>
            public string ConnectDisconnectLabel
            {
                get { return connectDisconnectLabel; }
                set { connectDisconnectLabel = value; Notify("ConnectDisconnectLabel"); }
            }

            /// <summary>Exposed connect/disconnect enable status.</summary>
            public bool IsConnectDisconnectEnabled
            {
                get { return isConnectDisconnectEnabled; }
                set { isConnectDisconnectEnabled = value; Notify("IsConnectDisconnectEnabled"); }
            }

            // Exposed start/stop button label.
            public string StartStopLabel
            {
                get { return startStopLabel; }
                set { startStopLabel = value; Notify("StartStopLabel"); }
            }

            /// <summary>Exposed connect status.</summary>
            public bool IsConnected
            {
                get { return isConnected; }
                // IsReady is computed from isConnected, so any change to the connection also
                // notifies IsReady.
                set { isConnected = value; Notify("IsConnected"); Notify("IsReady"); }
            }

            /// <summary>Exposed ready status.</summary>
            public bool IsReady
            {
                // The stored flag is ANDed with the connection state. For example, isReady true
                // with isConnected false still reads as false.
                get { return isReady && isConnected; }
                set { isReady = value; Notify("IsReady"); }
            }

            /// <summary>FInd out if file management is supported.</summary>
            public bool CanManageFiles
            {
                get
                {
                    // This reads the unit's live mode, which raises no notification here. Bindings
                    // see a change only after UpdateCanManageFiles is called.
                    return (
                        isReady &&
                        isConnected &&
                        (FenrivioUnit.Instance.Mode == Fenrivio.FenrivioMode.Idle)
                    );
                }
            }

            // Update the CanManageFiles value
            public void UpdateCanManageFiles() { Notify("CanManageFiles"); }

            /// <summary>Data is available to download.</summary>
            public bool IsDownloadEnabled
            {
                get { return isDownloadEnabled; }
                set { isDownloadEnabled = value; Notify("IsDownloadEnabled"); }
            }

            /// <summary>Notification view errors were detected.</summary>
            public bool HasErrors
            {
                get { return hasErrors; }
                set { hasErrors = value; Notify("HasErrors"); }
            }

        }

    }
}

/*
 * Lets the user choose between a TCP and an RS232 connection and edit the matching settings
 * through a bindable view model nested in the window. On load, the window binds to that view model
 * and shows a placeholder port. It enumerates serial ports through
 * ThreadPooling.QueueUserWorkItem, then fills the view model on the dispatcher from saved Settings
 * and from the current FenrivioUnit serial values. The OK handler writes the mode, the TCP fields
 * and the port name back to Settings, saves them and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;

using System.IO.Ports;
using Fenrivio;
using Fenrivio.Util;
using Fenrivio2.Properties;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for ConnectionSettingsWindow.xaml
    /// </summary>
    public partial class ConnectionSettingsWindow : Window
    {
        #region ViewModel class
        /// <summary>
        /// Entry of the port list; IsPresent separates ports reported by the system from a saved
        /// port name that is no longer found, and ToString marks the latter, e.g. a missing saved
        /// port COM3 is shown as "COM3 (*)".
        /// </summary>
        public class PortInfo
        {
            public string Name { get; set; }
            public bool IsPresent { get; set; }
            public override string ToString()
            {
                if (this.IsPresent)
                    return this.Name;
                return string.Format("{0} (*)", this.Name);
            }
        }
        /// <summary>
        /// Binding source for the window; each setter stores the value and raises PropertyChanged
        /// with the property's name so the bound controls refresh.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            #region INotify
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Takes the handler as an argument so the caller passes the event's current value; a
            /// null handler means nothing is subscribed yet, and the call does nothing.
            /// </summary>
            private void Notify(string property, PropertyChangedEventHandler handler)
            {
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(property));
            }
            #endregion
            #region TCP
            private bool tcpEnabled;       
            public bool TcpEnabled 
            { 
                get { return this.tcpEnabled; } 
                // Keeps TCP and serial mutually exclusive: the serial backing field is written
                // directly rather than through SerialEnabled, which stops the two setters from
                // calling each other endlessly, and both names are notified.
                set 
                { 
                    this.tcpEnabled = value; 
                    Notify("TcpEnabled",this.PropertyChanged);
                    this.serialEnabled = !value;
                    Notify("SerialEnabled",this.PropertyChanged);
                }
            }
            private string tcpLocation;    
            public string TcpLocation 
            { 
                get { return this.tcpLocation; } 
                set { this.tcpLocation = value; Notify("TcpLocation", this.PropertyChanged); } 
            }
            private bool isSerialGateway;  
            public bool IsSerialGateway 
            { 
                get { return this.isSerialGateway; } 
                set { this.isSerialGateway = value; Notify("IsSerialGateway", this.PropertyChanged); }
            }
            #endregion
            #region Serial
            private bool serialEnabled;     
            public bool SerialEnabled 
            { 
                get { return this.serialEnabled; } 
                // Mirror of TcpEnabled: setting this to true turns TCP off and setting it to false
                // turns TCP on, so exactly one mode is enabled after any assignment.
                set 
                { 
                    this.serialEnabled = value; 
                    Notify("SerialEnabled",this.PropertyChanged);
                    this.tcpEnabled = !value;
                    Notify("TcpEnabled",this.PropertyChanged);
                }
            }
            /// <summary>
            /// Replaced as a whole list rather than changed in place; only the setter raises a
            /// notification, and a List raises none when its items change.
            /// </summary>
            private List<PortInfo> ports;
            public List<PortInfo> Ports { get { return this.ports; } set { this.ports = value; Notify("Ports", this.PropertyChanged); } }
            private PortInfo port;
            public PortInfo Port { get { return this.port; } set { this.port = value; Notify("Port", this.PropertyChanged); } }

            /// <summary>
            /// The fixed choice lists are exposed read-only for selection controls; the selected
            /// values are separate fields loaded from FenrivioUnit.Instance.
            /// </summary>
            private List<int> dataBitsList = new List<int> { 5, 6, 7, 8 };
            public List<int> DataBitsList { get { return this.dataBitsList; } }
            private int dataBits;
            public int DataBits { get { return this.dataBits; } set { this.dataBits = value; Notify("DataBits", this.PropertyChanged); } }

            private List<int> baudRates = new List<int> { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
            public List<int> BaudRates { get { return this.baudRates; } }
            private int baudRate;
            public int BaudRate { get { return this.baudRate; } set { this.baudRate = value; Notify("BaudRate", this.PropertyChanged); } }

            private List<global::System.IO.Ports.StopBits> stopBitsList = new List<StopBits> { StopBits.None, StopBits.One, StopBits.OnePointFive, StopBits.Two };
            public List<global::System.IO.Ports.StopBits> StopBitsList { get { return this.stopBitsList; } }
            private global::System.IO.Ports.StopBits stopBits;
            public global::System.IO.Ports.StopBits StopBits { get { return this.stopBits; } set { this.stopBits = value; Notify("StopBits", this.PropertyChanged); } }

            private List<global::System.IO.Ports.Parity> parityList = new List<Parity>{Parity.Even, Parity.Mark, Parity.None, Parity.Odd, Parity.Space};
            public List<global::System.IO.Ports.Parity> ParityList { get { return this.parityList; } set { this.parityList = value; } }
            private global::System.IO.Ports.Parity parity;
            public global::System.IO.Ports.Parity Parity { get { return this.parity; } set { this.parity = value; Notify("Parity", this.PropertyChanged); } }
            #endregion
        }
        #endregion

        #region View Model
        ViewModel viewModel = new ViewModel();
        #endregion

        #region Public interface
        public ConnectionSettingsWindow()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Events Management
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this.viewModel;
            // Single placeholder entry shown until enumeration finishes; the dispatcher callback
            // replaces it with the real list.
            this.viewModel.Ports = new List<PortInfo> { new PortInfo { Name = "Retrieving..." } };
            ThreadPooling.QueueUserWorkItem(delegate
            {
                // EnumeratePorts
                List<PortInfo> portNames = new List<PortInfo>();
                // A failure from SerialPort.GetPortNames is swallowed, leaving portNames empty so
                // the dialog still fills in with no system ports listed.
                try
                {
                    IEnumerable<PortInfo> systemPorts = from p in SerialPort.GetPortNames() select new PortInfo { Name = p, IsPresent = true };
                    portNames.AddRange(systemPorts);
                }
                catch (Exception)
                { } // Silent...

                // View model and Settings are updated through Dispatcher.Invoke so the changes run
                // on the window's own thread, which owns the bound controls.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    FenrivioConnectionMode savedMode = Settings.Default.ConnectionMode;
                    // SerialEnabled is set here and TcpEnabled again below; since each setter also
                    // sets the other, only the later assignment decides the mode: a saved Tcp mode
                    // ends with TCP enabled, and any other value ends with serial enabled.
                    this.viewModel.SerialEnabled = savedMode == FenrivioConnectionMode.RS232;
                    string portNameSetting = Settings.Default.PortName;
                    PortInfo portInfo;
                    if (!string.IsNullOrEmpty(portNameSetting))
                    {
                        // The match is an ordinal, case-sensitive comparison. Example: saved COM3
                        // with system ports COM1 and COM4 gives the list COM3 (*), COM1, COM4 with
                        // COM3 selected, so the saved choice stays visible and selectable.
                        portInfo = portNames.FirstOrDefault(x => x.Name.Equals(portNameSetting));
                        if (portInfo == null)
                        {
                            PortInfo forgotenPort = new PortInfo { Name = portNameSetting, IsPresent = false };
                            portNames.Insert(0, forgotenPort);
                            portInfo = forgotenPort;
                        }
                    }
                    else portInfo = null;
                    this.viewModel.Ports = portNames;
                    this.viewModel.Port = portInfo;
                    // Serial framing values come from the unit instance, not from Settings, and
                    // the OK handler does not write them back.
                    this.viewModel.DataBits = FenrivioUnit.Instance.DataBits;
                    this.viewModel.StopBits = FenrivioUnit.Instance.StopBits;
                    this.viewModel.BaudRate = FenrivioUnit.Instance.BaudRate;
                    this.viewModel.Parity = FenrivioUnit.Instance.Parity;

                    this.viewModel.TcpEnabled = savedMode == FenrivioConnectionMode.Tcp;
                    this.viewModel.TcpLocation = Settings.Default.TcpLocation;
                    this.viewModel.IsSerialGateway = Settings.Default.IsSerialGateway;
                }));
            });
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Save config
            Settings.Default.ConnectionMode = this.viewModel.TcpEnabled ? FenrivioConnectionMode.Tcp : FenrivioConnectionMode.RS232;
            Settings.Default.TcpLocation = this.viewModel.TcpLocation;
            Settings.Default.IsSerialGateway = this.viewModel.IsSerialGateway;
            // With no selection the saved port name becomes null, which the loader treats like an
            // empty name and so selects nothing next time.
            Settings.Default.PortName = this.viewModel.Port != null ? this.viewModel.Port.Name : null;
            Settings.Default.Save();
            // Close
            this.DialogResult = true;
            this.Close();
        }
        #endregion

    }
}

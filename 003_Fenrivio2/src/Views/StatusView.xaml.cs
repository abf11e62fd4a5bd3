/*
 * Shows the unit's connection state, identity and status fields as text bound to a nested view
 * model. When loaded, it subscribes to the shared FenrivioUnit instance. Serial number, version
 * and build date events copy their strings straight through. Status events fill the mode, GPS,
 * power, battery, memory, Wi-Fi and session file fields. Connection state events set the state
 * text, its colour and IsConnected. Until a value arrives each field shows "-", except the build
 * date, which starts with an unavailable notice.
 */
using System;
using Fenrivio.Util;
using Fenrivio;
using System.Windows.Media;
using System.ComponentModel;

namespace Fenrivio2.Views
{
	public partial class StatusView
	{
		public class ViewModel : INotifyPropertyChanged
		{
			/// <summary>
			/// These initial values are what the view shows before the first event; Clear puts the
			/// status fields back to the same "-".
			/// </summary>
			string connectionState       = "-";
			string softwareBuildDate     = "Software build date unavailable at this time.";
			string version               = "-";
			string serialNumber          = "-";
			string mode                  = "-";
			string wiFiEnabled           = "-";
			string gpsFix                = "-";
			string memory                = "-";
			string battery               = "-";
			public string powerSource    = "-";
			public string sessionFileName = "-";
			bool   isConnected           = false;
			Brush  connectionStateColour = null;

			public event PropertyChangedEventHandler	PropertyChanged;
		
			public bool IsConnected
			{
				get { return isConnected; }
				set { isConnected = value; Notify("IsConnected", PropertyChanged); }
			}

			public string ConnectionState
			{
				get { return connectionState; }
				set { connectionState = value; Notify("ConnectionState", PropertyChanged); }
			}

			public Brush ConnectionStateColour
			{
				get { return connectionStateColour; }
				set { connectionStateColour = value; Notify("ConnectionStateColour", PropertyChanged); }
			}

			public string SoftwareBuildDate
			{
				get { return softwareBuildDate; }
				set { softwareBuildDate = value; Notify("SoftwareBuildDate", PropertyChanged); }
			}

			public string Version
			{
				get { return version; }
				set { version = value; Notify("Version", PropertyChanged); }
			}

			public string SerialNumber
			{
				get { return serialNumber; }
				set { serialNumber = value; Notify("SerialNumber", PropertyChanged); }
			}

			public string Mode
			{
				get { return mode; }
				set { mode = value; Notify("Mode", PropertyChanged); }
			}

			public string WiFiEnabled
			{
				get { return wiFiEnabled; }
				set { wiFiEnabled = value; Notify("WiFiEnabled", PropertyChanged); }
			}


			public string GPSFix
			{
				get { return gpsFix; }
				set { gpsFix = value; Notify("GPSFix", PropertyChanged); }
			}

			public string Memory
			{
				get { return memory; }
				set { memory = value; Notify("Memory", PropertyChanged); }
			}

			public string Battery
			{
				get { return battery; }
				set { battery = value; Notify("Battery", PropertyChanged); }
			}

			public string PowerSource
			{
				get { return powerSource; }
				set { powerSource = value; Notify("PowerSource", PropertyChanged); }
			}

			public string SessionFileName
			{
				get { return sessionFileName; }
				set { sessionFileName = value; Notify("SessionFileName", PropertyChanged); }
			}

			/// <summary>
			/// The event is passed in as an argument, so the null check and the call use the same
			/// delegate, read once at the call site, even if a subscriber detaches in between.
			/// </summary>
			void Notify(string property, PropertyChangedEventHandler handler)
			{
				if (handler != null)
					handler(this, new PropertyChangedEventArgs(property));
			}
		}

		ViewModel viewModel = new ViewModel();

		public StatusView()
		{
			InitializeComponent();

			this.DataContext = viewModel;
		}

		/// <summary>
		/// Subscribes on every Loaded, so if the control is unloaded and loaded again, each
		/// FenrivioUnit event reaches these handlers twice.
		/// </summary>
		void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			FenrivioUnit.Instance.SerialNumberChanged        += FenrivioUnit_SerialNumberChanged;
			FenrivioUnit.Instance.SoftwareBuildDateChanged   += FenrivioUnit_SoftwareBuildDateChanged;
			FenrivioUnit.Instance.VersionChanged             += FenrivioUnit_VersionChanged;
			FenrivioUnit.Instance.FenrivioStatusChanged         += FenrivioUnit_FenrivioStatusChanged;
			FenrivioUnit.Instance.ConnectionStateChanged     += FenrivioUnit_ConnectionStateChanged;

			// one-shot setup
			FenrivioUnit_ConnectionStateChanged(FenrivioUnit.Instance.ConnectionState);
		}

		/// <summary>
		/// IsConnected is set for every value. A state outside the four cases below leaves the
		/// previous text and colour in place.
		/// </summary>
		void FenrivioUnit_ConnectionStateChanged(FenrivioConnectionState value)
		{
			viewModel.IsConnected = value == Fenrivio.FenrivioConnectionState.Connected;

			switch (value)
			{
			case FenrivioConnectionState.Connected:
				viewModel.ConnectionState       = "Connected";
				viewModel.ConnectionStateColour = Brushes.Green;
				break;

			// Only a full disconnect clears the status fields; during Disconnecting the last
			// values stay visible until the unit reaches Disconnected.
			case FenrivioConnectionState.Disconnected:
				viewModel.ConnectionState       = "Disconnected";
				viewModel.ConnectionStateColour = Brushes.Red;
				Clear();
				break;

			case FenrivioConnectionState.Disconnecting:
				viewModel.ConnectionState       = "Disconnecting";
				viewModel.ConnectionStateColour = Brushes.White;
				break;

			case FenrivioConnectionState.Connecting:
				viewModel.ConnectionState       = "Connecting...";
				viewModel.ConnectionStateColour = Brushes.White;
				break;
			}
		}

		void FenrivioUnit_SerialNumberChanged(string value)
		{
			viewModel.SerialNumber = value;
		}

		void FenrivioUnit_SoftwareBuildDateChanged(string value)
		{
			viewModel.SoftwareBuildDate = value;
		}

		void FenrivioUnit_VersionChanged(string value)
		{
			viewModel.Version = value;
		}

		/// <summary>
		/// Mode is converted with ToString(); the six other fields are copied as given, with no
		/// substitution of "-".
		/// </summary>
		void FenrivioUnit_FenrivioStatusChanged(FenrivioStatus value)
		{
			viewModel.Mode              = value.Mode.ToString();
			viewModel.GPSFix            = value.GpsFix;
			viewModel.PowerSource       = value.PowerSource;
			viewModel.Battery           = value.BatteryState;
			viewModel.Memory            = value.MemoryFillLevel;
			viewModel.WiFiEnabled       = value.WiFiPort;
			viewModel.SessionFileName   = value.SessionFileName;
		}

		/// <summary>
		/// Resets only the fields that come from status events. Serial number, version and build
		/// date keep their last values across a disconnect, and the connection state text is set by
		/// the caller.
		/// </summary>
		void Clear()
		{
			viewModel.Mode              = "-";
			viewModel.GPSFix            = "-";
			viewModel.PowerSource       = "-";
			viewModel.Battery           = "-";
			viewModel.Memory            = "-";
			viewModel.WiFiEnabled       = "-";
			viewModel.SessionFileName   = "-";
		}
	}
}

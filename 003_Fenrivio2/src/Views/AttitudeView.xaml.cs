/*
 * Shows the unit's compass bearing, pitch and roll as degree strings with one decimal place,
 * through a nested view model set as the control's DataContext. When loaded, the control
 * subscribes to the shared FenrivioUnit instance. Each arriving record rewrites the three strings.
 * Entering Running mode, or leaving the Connected state, resets them to the "-.-°" placeholder,
 * and the connection state also drives IsEnabled.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Fenrivio;

namespace Fenrivio2.Views
{
	public partial class AttitudeView : UserControl
	{
		public class ViewModel : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			public bool IsEnabled
			{
				get { return isEnabled; }
				set { isEnabled = value; Notify("IsEnabled"); }
			}
			bool isEnabled;

			public string Compass
			{
				get { return compass; }
				set { compass = value; Notify("Compass"); }
			}
			string compass = BlankDegrees;

			public string Pitch
			{
				get { return pitch; }
				set { pitch = value; Notify("Pitch"); }
			}
			string pitch = BlankDegrees;

			public string Roll
			{
				get { return roll; }
				set { roll = value; Notify("Roll"); }
			}
			string roll = BlankDegrees;

			void Notify(string property)
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}
	
		const string BlankDegrees = "-.-°";
		ViewModel viewModel = new ViewModel();

		public AttitudeView()
		{
			InitializeComponent();

			this.DataContext = viewModel;
		}

		/// <summary>
		/// After subscribing, calling the connection handler with the current state matches the
		/// view to a connection opened or closed before the control loaded, because no change event
		/// would arrive for it.
		/// </summary>
		void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			FenrivioUnit.Instance.RecordArrived += FenrivioInstance_RecordArrived;
			FenrivioUnit.Instance.ConnectionStateChanged += FenrivioUnit_ConnectionStateChanged;
			FenrivioUnit.Instance.ModeChanged += FenrivioUnit_ModeChanged;

			// one-shot setup
			FenrivioUnit_ConnectionStateChanged(FenrivioUnit.Instance.ConnectionState);
		}

		/// <summary>
		/// Entering Running mode blanks the readings so stale values are not shown until the first new
		/// record arrives.
		/// </summary>
		void FenrivioUnit_ModeChanged(FenrivioMode value)
		{
			if (value == FenrivioMode.Running)
				Clear();
		}

		/// <summary>
		/// Only Connected enables the view. Every other state, including Connecting, disables it
		/// and blanks the readings.
		/// </summary>
		void FenrivioUnit_ConnectionStateChanged(FenrivioConnectionState value)
		{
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

		/// <summary>
		/// Each value is formatted with one decimal place in the current culture. For example, a
		/// bearing of 123.456 becomes "123.5°".
		/// </summary>
		void FenrivioInstance_RecordArrived(FenrivioRecord value)
		{
			viewModel.Compass = string.Format("{0:0.0}°", value.Bearing);
			viewModel.Pitch   = string.Format("{0:0.0}°", value.Pitch);
			viewModel.Roll    = string.Format("{0:0.0}°", value.Roll);
		}

		void Clear()
		{
			viewModel.Compass = BlankDegrees;
			viewModel.Pitch   = BlankDegrees;
			viewModel.Roll    = BlankDegrees;
		}
	}
}

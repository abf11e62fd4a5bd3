/*
 * Lets the user view and edit the FENRIVIO unit's configuration variables and send them back to
 * the unit. When the window loads, it binds to a nested ViewModel and subscribes to the shared
 * FenrivioUnit.Instance for connection-state and config-file events. It also replays the current
 * value of each, so the view starts in step with the unit. Config-file events copy 21 named
 * variables into the view model. Apply_Click copies the same 21 names back into the unit's config
 * file, closes the window and starts an upload whose outcome is reported through MessagesDisplay.
 */
namespace Fenrivio2.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Collections.Generic;

    /// <summary>Window to edit the configuration variables of the FENRIVIO unit.</summary>
    public partial class ConfigWindow : Window
    {
        ///<summary>View model to bind to.</summary>
        private ViewModel viewModel = new ViewModel();

        /// <summary>Default ctor.</summary>
        public ConfigWindow()
        {
            // The view model already exists here because field initializers run before the
            // constructor body, but the DataContext is only assigned once the window has loaded.
            InitializeComponent();
        }

        /// <summary>Main window loaded.</summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext is set before the handlers below run, so the values they push into
            // the view model reach controls that are already bound.
            this.DataContext = viewModel;
            // Each handler is subscribed first and then called once by hand with the unit's
            // current value. The view therefore shows the present state at once instead of waiting
            // for the next change event.
            Fenrivio.FenrivioUnit.Instance.ConnectionStateChanged += Fenrivio_ConnectionStateChanged;
            Fenrivio_ConnectionStateChanged(Fenrivio.FenrivioUnit.Instance.ConnectionState);
            // The config-file handler ignores a null file, so if the unit has no config yet the
            // fields keep their defaults (false and 0) until the event fires.
            Fenrivio.FenrivioUnit.Instance.FenrivioConfigFileChanged += Fenrivio_FenrivioConfigFileChanged;
            Fenrivio_FenrivioConfigFileChanged(Fenrivio.FenrivioUnit.Instance.FenrivioConfigFile);
        }

        /// <summary>Window closed: the unit no longer calls it.</summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            // The unit is reached through a static Instance and outlives this window, so its
            // events hold delegates to it. Removing them stops a closed window from still being
            // updated and kept reachable.
            Fenrivio.FenrivioUnit.Instance.ConnectionStateChanged -= Fenrivio_ConnectionStateChanged;
            Fenrivio.FenrivioUnit.Instance.FenrivioConfigFileChanged -= Fenrivio_FenrivioConfigFileChanged;
        }

        /// <summary>Connection state changed on the FENRIVIO object.</summary>
        private void Fenrivio_ConnectionStateChanged(Fenrivio.FenrivioConnectionState value)
        {
            // Only Connected enables editing; Connecting, Disconnected, Disconnecting and any
            // other value all disable it.
            switch (value)
            {
                case Fenrivio.FenrivioConnectionState.Connected:
                    // IsEnabled is the view model flag the panel binds to, so this is the one
                    // place that decides whether edits are possible.
                    viewModel.IsEnabled = true;
                    break;
                default:
                    viewModel.IsEnabled = false;
                    break;
            }
        }

        /// <summary>The config file was updated which should reflect the
        /// Fenrivio instrument.</summary>
        private void Fenrivio_FenrivioConfigFileChanged(Fenrivio.FenrivioConfigFile value)
        {
            // A null file leaves every view model value unchanged rather than clearing it.
            if (value == null)
                return;
            // Each callback writes exactly one view model property, so a variable only changes if
            // TryGetVariable invokes its callback. The string names here must match those passed
            // to SetVariable in Apply_Click, or a value would be shown but never written back, or
            // the reverse.
            value.TryGetVariable("AUTO_RELAZ", v => viewModel.AUTO_RELAZ = v);
            value.TryGetVariable("RELAZ", v => viewModel.RELAZ = v);
            value.TryGetVariable("MANUAL_POS", v => viewModel.MANUAL_POS = v);
            value.TryGetVariable("BOOM_REL_LIMIT", v => viewModel.BOOM_REL_LIMIT = v);
            value.TryGetVariable("POSITION_ACCURACY", v => viewModel.POSITION_ACCURACY = v);
            value.TryGetVariable("MOTOR_INCREMENTAL_STEP", v => viewModel.MOTOR_INCREMENTAL_STEP = v);
            value.TryGetVariable("AUTO_INT_TIME", v => viewModel.AUTO_INT_TIME = v);
            // INT_TIME_LU is stored in the field unt_time_lu; the property name, not the field, is
            // what binds to this key.
            value.TryGetVariable("INT_TIME_LU", v => viewModel.INT_TIME_LU = v);
            value.TryGetVariable("INT_TIME_ED", v => viewModel.INT_TIME_ED = v);
            value.TryGetVariable("INT_TIME_LSKY", v => viewModel.INT_TIME_LSKY = v);
            value.TryGetVariable("LU_UB", v => viewModel.LU_UB = v);
            value.TryGetVariable("LU_LB", v => viewModel.LU_LB = v);
            value.TryGetVariable("ED_UB", v => viewModel.ED_UB = v);
            value.TryGetVariable("ED_LB", v => viewModel.ED_LB = v);
            value.TryGetVariable("LSKY_UB", v => viewModel.LSKY_UB = v);
            value.TryGetVariable("LSKY_LB", v => viewModel.LSKY_LB = v);
            value.TryGetVariable("INTERNAL_LOG", v => viewModel.INTERNAL_LOG = v);
            value.TryGetVariable("WIFI_DEFAULT_ON", v => viewModel.WIFI_DEFAULT_ON = v);
            value.TryGetVariable("FIXED_LOCATION_MODE", v => viewModel.FIXED_LOCATION_MODE = v);
            value.TryGetVariable("FIXED_LOCATION_LONGITUDE", v => viewModel.FIXED_LOCATION_LONGITUDE = v);
            value.TryGetVariable("FIXED_LOCATION_LATITUDE", v => viewModel.FIXED_LOCATION_LATITUDE = v);
        }

        /// <summary>Use the new values and push back up to the FENRIVIO
        /// unit.</summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // update variables before send
            var configFile = Fenrivio.FenrivioUnit.Instance.FenrivioConfigFile;
            // Bool-typed properties (AUTO_RELAZ, AUTO_INT_TIME, INTERNAL_LOG, WIFI_DEFAULT_ON,
            // FIXED_LOCATION_MODE) and float-typed ones are passed as their own types, so
            // SetVariable receives both kinds.
            configFile.SetVariable("AUTO_RELAZ", viewModel.AUTO_RELAZ);
            configFile.SetVariable("RELAZ", viewModel.RELAZ);
            configFile.SetVariable("MANUAL_POS", viewModel.MANUAL_POS);
            configFile.SetVariable("BOOM_REL_LIMIT", viewModel.BOOM_REL_LIMIT);
            configFile.SetVariable("POSITION_ACCURACY", viewModel.POSITION_ACCURACY);
            configFile.SetVariable("MOTOR_INCREMENTAL_STEP", viewModel.MOTOR_INCREMENTAL_STEP);
            configFile.SetVariable("AUTO_INT_TIME", viewModel.AUTO_INT_TIME);
            configFile.SetVariable("INT_TIME_LU", viewModel.INT_TIME_LU);
            configFile.SetVariable("INT_TIME_ED", viewModel.INT_TIME_ED);
            configFile.SetVariable("INT_TIME_LSKY", viewModel.INT_TIME_LSKY);
            configFile.SetVariable("LU_UB", viewModel.LU_UB);
            configFile.SetVariable("LU_LB", viewModel.LU_LB);
            configFile.SetVariable("ED_UB", viewModel.ED_UB);
            configFile.SetVariable("ED_LB", viewModel.ED_LB);
            configFile.SetVariable("LSKY_UB", viewModel.LSKY_UB);
            configFile.SetVariable("LSKY_LB", viewModel.LSKY_LB);
            configFile.SetVariable("INTERNAL_LOG", viewModel.INTERNAL_LOG);
            configFile.SetVariable("WIFI_DEFAULT_ON", viewModel.WIFI_DEFAULT_ON);
            configFile.SetVariable("FIXED_LOCATION_MODE", viewModel.FIXED_LOCATION_MODE);
            configFile.SetVariable("FIXED_LOCATION_LONGITUDE", viewModel.FIXED_LOCATION_LONGITUDE);
            configFile.SetVariable("FIXED_LOCATION_LATITUDE", viewModel.FIXED_LOCATION_LATITUDE);
            // update config file to FENRIVIO
            Close();
            // The window is closed before the upload starts. Both callbacks report only through
            // MessagesDisplay and touch nothing in this window, so they still work after it has
            // gone.
            MessagesDisplay.AddMessages("Applying new config...");
            // Success and failure are both reported as messages. The failure callback ignores the
            // exception and passes true, the same flag OperationView uses on its own failure
            // messages.
            Fenrivio.FenrivioUnit.Instance.UploadConfigFile(
                success: () => { MessagesDisplay.AddMessages("Config updated!"); },
                failure: (exc) => { MessagesDisplay.AddMessages("Config update failed", true); }
            );
        }

        /// <summary>View model that can be data bound.</summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>Required by INotifyPropertyChanged</summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>Backing field for exposed IsEnabled value.</summary>
            private bool isEnabled = false;
            /// <summary>
            /// Each field backs the property of the same unit variable below. Bools default to
            /// false and floats to 0 until a config file fills them.
            /// </summary>
            private bool auto_relaz;
            private float relaz;
            private float manual_pos;
            private float boom_rel_limit;
            private float position_accuracy;
            private float motor_incremental_step;
            private bool auto_int_time;
            private float unt_time_lu;
            private float int_time_ed;
            private float int_time_lsky;
            private float lu_ub;
            private float lu_lb;
            private float ed_ub;
            private float ed_lb;
            private float lsky_ub;
            private float lsky_lb;
            private bool internal_log;
            private bool wifi_default_on;
            private bool fixed_location_mode;
            private float fixed_location_longitude;
            private float fixed_location_latitude;
            /// <summary>
            /// Starts null, so ApplyLabel reads null until something assigns it.
            /// </summary>
            private string applyLabel;

            /// <summary>Exposed backing value indicating if the control panel
            /// can be interacted with.</summary>
            public bool IsEnabled
            {
                get { return isEnabled; }
                // Every setter raises PropertyChanged even when the new value equals the old one.
                // For example, one config-file event raises 21 notifications whether or not any
                // value differed.
                set { isEnabled = value; Notify("IsEnabled", PropertyChanged); }
            }

            /// <summary>Exposed status of the AUTO_RELAZ variable.</summary>
            public bool AUTO_RELAZ
            {
                get { return auto_relaz; }
                // The notified name must equal the property name exactly, or bound controls will
                // not refresh. So renaming a property means changing this string too.
                set { auto_relaz = value; Notify("AUTO_RELAZ", PropertyChanged); }
            }

            /// <summary>Exposed status of the RELAZ variable.</summary>
            public float RELAZ
            {
                get { return relaz; }
                set { relaz = value; Notify("RELAZ", PropertyChanged); }
            }

            /// <summary>Exposed status of the MANUAL_POS variable.</summary>
            public float MANUAL_POS
            {
                get { return manual_pos; }
                set { manual_pos = value; Notify("MANUAL_POS", PropertyChanged); }
            }

            /// <summary>Exposed status of the BOOM_REL_LIMIT variable.</summary>
            public float BOOM_REL_LIMIT
            {
                get { return boom_rel_limit; }
                set { boom_rel_limit = value; Notify("BOOM_REL_LIMIT", PropertyChanged); }
            }

            /// <summary>Exposed status of the POSITION_ACCURACY variable.</summary>
            public float POSITION_ACCURACY
            {
                get { return position_accuracy; }
                set { position_accuracy = value; Notify("POSITION_ACCURACY", PropertyChanged); }
            }

            /// <summary>Exposed status of the MOTOR_INCREMENTAL_STEP variable.</summary>
            public float MOTOR_INCREMENTAL_STEP
            {
                get { return motor_incremental_step; }
                set { motor_incremental_step = value; Notify("MOTOR_INCREMENTAL_STEP", PropertyChanged); }
            }

            /// <summary>Exposed status of the AUTO_INT_TIME variable.</summary>
            public bool AUTO_INT_TIME
            {
                get { return auto_int_time; }
                set { auto_int_time = value; Notify("AUTO_INT_TIME", PropertyChanged); }
            }

            /// <summary>Exposed status of the INT_TIME_LU variable.</summary>
            public float INT_TIME_LU
            {
                get { return unt_time_lu; }
                // Reads and writes unt_time_lu, the only field whose name differs from its
                // property.
                set { unt_time_lu = value; Notify("INT_TIME_LU", PropertyChanged); }
            }

            /// <summary>Exposed status of the INT_TIME_ED variable.</summary>
            public float INT_TIME_ED
            {
                get { return int_time_ed; }
                set { int_time_ed = value; Notify("INT_TIME_ED", PropertyChanged); }
            }

            /// <summary>Exposed status of the INT_TIME_LSKY variable.</summary>
            public float INT_TIME_LSKY
            {
                get { return int_time_lsky; }
                set { int_time_lsky = value; Notify("INT_TIME_LSKY", PropertyChanged); }
            }

            /// <summary>Exposed status of the LU_UB variable.</summary>
            public float LU_UB
            {
                get { return lu_ub; }
                set { lu_ub = value; Notify("LU_UB", PropertyChanged); }
            }

            /// <summary>Exposed status of the LU_LB variable.</summary>
            public float LU_LB
            {
                get { return lu_lb; }
                set { lu_lb = value; Notify("LU_LB", PropertyChanged); }
            }

            /// <summary>Exposed status of the ED_UB variable.</summary>
            public float ED_UB
            {
                get { return ed_ub; }
                set { ed_ub = value; Notify("ED_UB", PropertyChanged); }
            }

            /// <summary>Exposed status of the ED_LB variable.</summary>
            public float ED_LB
            {
                get { return ed_lb; }
                set { ed_lb = value; Notify("ED_LB", PropertyChanged); }
            }

            /// <summary>Exposed status of the LSKY_UB variable.</summary>
            public float LSKY_UB
            {
                get { return lsky_ub; }
                set { lsky_ub = value; Notify("LSKY_UB", PropertyChanged); }
            }

            /// <summary>Exposed status of the LSKY_LB variable.</summary>
            public float LSKY_LB
            {
                get { return lsky_lb; }
                set { lsky_lb = value; Notify("LSKY_LB", PropertyChanged); }
            }

            /// <summary>Exposed status of the INTERNAL_LOG variable.</summary>
            public bool INTERNAL_LOG
            {
                get { return internal_log; }
                set { internal_log = value; Notify("INTERNAL_LOG", PropertyChanged); }
            }

            /// <summary>Exposed status of the WIFI_DEFAULT_ON variable.</summary>
            public bool WIFI_DEFAULT_ON
            {
                get { return wifi_default_on; }
                set { wifi_default_on = value; Notify("WIFI_DEFAULT_ON", PropertyChanged); }
            }

            /// <summary>Exposed status of the FIXED_LOCATION_MODE variable.</summary>
            public bool FIXED_LOCATION_MODE
            {
                get { return fixed_location_mode; }
                set { fixed_location_mode = value; Notify("FIXED_LOCATION_MODE", PropertyChanged); }
            }

            /// <summary>Exposed status of the FIXED_LOCATION_LONGITUDE variable.</summary>
            public float FIXED_LOCATION_LONGITUDE
            {
                get { return fixed_location_longitude; }
                // Longitude and latitude are float, so they carry single precision as passed to
                // and from the config file.
                set { fixed_location_longitude = value; Notify("FIXED_LOCATION_LONGITUDE", PropertyChanged); }
            }

            /// <summary>Exposed status of the FIXED_LOCATION_LATITUDE variable.</summary>
            public float FIXED_LOCATION_LATITUDE
            {
                get { return fixed_location_latitude; }
                set { fixed_location_latitude = value; Notify("FIXED_LOCATION_LATITUDE", PropertyChanged); }
            }

            /// <summary>Simple list for boolean selection.</summary>
            private List<bool> trueFalseValues = new List<bool>() { true, false };

            /// <summary>Useful list of true/false.</summary>
            public List<bool> TrueFalseValues { get { return trueFalseValues; } }

            /// <summary>Caption for the apply button.</summary>
            public string ApplyLabel
            {
                get { return applyLabel; }
                // Uses the same Notify path as the unit variables, so a binding to the button
                // caption refreshes when it is set.
                set { applyLabel = value; Notify("ApplyLabel", PropertyChanged); }
            }

            /// <summary>Helper routine to support notification.</summary>
            /// <param name="name">Name of field being notified.</param>
            private void Notify(string name, PropertyChangedEventHandler handler)
            {
                // The handler is passed in as a parameter, so this check and the call below use
                // the same delegate value even if a subscriber is removed in between. It is null
                // while nothing has bound to the view model, in which case the change is simply
                // not announced.
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(name));
            }

        }
    }
}

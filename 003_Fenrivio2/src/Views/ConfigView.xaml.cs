/*
 * A user control for editing three integration-time values (Lu, Ed, Lsky) and an automatic
 * integration-time flag, bound through a nested view model that is the control's DataContext. Once
 * loaded, it listens to the shared FenrivioUnit.Instance. A new config file fills the fields from
 * named variables and clears the dirty flag. Arriving records overwrite the matching channel's
 * value, but only while the auto flag is on. The connection state enables or disables editing. The
 * Touched handlers mark the model dirty, which enables Apply. Apply writes the values into the
 * unit's config file and uploads it, keeping the button disabled until a callback runs, while
 * toggling the auto checkbox uploads only the flag at once.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;
using Fenrivio;
using Fenrivio.Util;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for ConfigView.xaml
    /// </summary>
    public partial class ConfigView : UserControl
    {
        /// <summary>
        /// Every setter raises PropertyChanged with the property's name, so WPF bindings refresh
        /// after each assignment, even when the value is unchanged.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Null means no value is known yet, for example before a config file has arrived or
            /// when its variable was missing or could not be parsed.
            /// </summary>
            float? ed, lu, lsky;
            bool? autoIntTime;
            bool isEnabled;
            bool isDirty;
            /// <summary>
            /// Set to false only while an upload is pending. The CanApply getter combines it with
            /// isDirty, so this field alone never enables the button.
            /// </summary>
            bool canApply = true;
            string applyLabel = "Apply";

            public float? Ed {
                get { return ed; }
                set {
                    ed = value;
                    Notify("Ed", PropertyChanged);
                }
            }

            public float? Lu {
                get { return lu; }
                set {
                    lu = value;
                    Notify("Lu", PropertyChanged);
                }
            }
            public float? Lsky
            {
                get { return lsky; }
                set
                {
                    lsky = value;
                    Notify("Lsky", PropertyChanged);
                }
            }
            public bool? AutoIntTime {
                get { return autoIntTime; }
                set {
                    autoIntTime = value;
                    Notify("AutoIntTime", PropertyChanged);
                }
            }
            public bool IsEnabled
            {
                get { return isEnabled; }
                set
                {
                    isEnabled = value;
                    Notify("IsEnabled", PropertyChanged);                    
                }
            }

            public bool CanApply
            {
                // Apply is enabled only when there are unsaved edits and no upload is pending.
                // Right after a config file loads, isDirty is false, so this returns false. After
                // an edit it returns true, and during an upload it returns false again.
                get { return canApply && isDirty; }
                set {
                    canApply = value;
                    Notify("CanApply", PropertyChanged);
                }
            }
            public bool IsDirty
            {
                get { return isDirty; }
                set {
                    isDirty = value;
                    Notify("IsDirty", PropertyChanged);
                    // CanApply is derived from isDirty, so bindings must also be told it changed,
                    // or the Apply button would keep its old enabled state.
                    Notify("CanApply", PropertyChanged);
                }
            }

            public string ApplyLabel {
                get { return applyLabel; }
                set {
                    applyLabel = value;                    
                    Notify("ApplyLabel", PropertyChanged);
                }
            }

            /// <summary>
            /// The caller passes the current value of the event field, which is null when nothing
            /// is subscribed. The null check avoids calling an empty delegate.
            /// </summary>
            private void Notify(string name, PropertyChangedEventHandler handler)
            {
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// A single instance that all handlers read and write, and that the XAML bindings see as
        /// the DataContext.
        /// </summary>
        ViewModel viewModel = new ViewModel();

        public ConfigView()
        {
            InitializeComponent();
            
            this.DataContext = viewModel;
            
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model receives device values only after this subscription runs.
            FenrivioUnit.Instance.ConnectionStateChanged += new Action<FenrivioConnectionState>(Unit_ConnectionStateChanged);
            FenrivioUnit.Instance.FenrivioConfigFileChanged += new Action<FenrivioConfigFile>(Unit_FenrivioConfigFileChanged);
            FenrivioUnit.Instance.RecordArrived += new Action<FenrivioRecord>(Unit_RecordArrived);
        }
        

        /// <summary>
        /// Editing is allowed only in the Connected state, and every other state
        /// disables the whole grid.
        /// </summary>
        void Unit_ConnectionStateChanged(FenrivioConnectionState value)
        {            
            viewModel.IsEnabled = value == FenrivioConnectionState.Connected;
        }

        void Unit_RecordArrived(FenrivioRecord value)
        {
            // A false or null flag returns here, so reported integration times never overwrite
            // values the user set manually.
            if (!viewModel.AutoIntTime.GetValueOrDefault())
                return;

            // Any channel other than these three is ignored. IntegrationTime is cast to float to
            // fit the view model's nullable floats.
            switch(value.Spectrometer)
            {
                case FenrivioChannel.Lu:
                    viewModel.Lu = (float)value.IntegrationTime;
                    break;

                case FenrivioChannel.LSky:
                    viewModel.Lsky = (float)value.IntegrationTime;
                    break;

                case FenrivioChannel.Ed:
                    viewModel.Ed = (float)value.IntegrationTime;
                    break;

            }
        }

        void Unit_FenrivioConfigFileChanged(FenrivioConfigFile value)
        {
            string valueStr;

            float valueFloat;
            // Each variable is handled on its own. If one is missing or does not parse, for
            // example "abc", that field keeps its previous value and the others are still updated.
            if (value.TryGetVariable("INT_TIME_LU", out valueStr) && float.TryParse(valueStr, out valueFloat))
                viewModel.Lu = valueFloat;

            if (value.TryGetVariable("INT_TIME_ED", out valueStr) && float.TryParse(valueStr, out valueFloat))
                viewModel.Ed  = valueFloat;

            if (value.TryGetVariable("INT_TIME_LSKY", out valueStr) && float.TryParse(valueStr, out valueFloat))
                viewModel.Lsky = valueFloat;

            bool valueBool;
            // bool.TryParse accepts "True" or "false" in any letter case, which matches what
            // bool.ToString writes in Apply_Click.
            if (value.TryGetVariable("AUTO_INT_TIME", out valueStr) && bool.TryParse(valueStr, out valueBool))
                viewModel.AutoIntTime = valueBool;

            // The fields now mirror the device's file, so Apply stays disabled until the next
            // edit.
            viewModel.IsDirty = false;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            FenrivioConfigFile file = FenrivioUnit.Instance.FenrivioConfigFile;
            // With auto on, only the flag is written and the three integration times already in
            // the file are left as they were. With auto off, all four variables are written.
            if (viewModel.AutoIntTime.GetValueOrDefault())
            {
                file.SetVariable("AUTO_INT_TIME", viewModel.AutoIntTime.ToString());
            } else
            {
                file.SetVariable("AUTO_INT_TIME", viewModel.AutoIntTime.ToString());

                file.SetVariable("INT_TIME_LU", viewModel.Lu.ToString());

                file.SetVariable("INT_TIME_ED", viewModel.Ed.ToString());

                file.SetVariable("INT_TIME_LSKY", viewModel.Lsky.ToString());
            }


            MessagesDisplay.AddMessages("Applying...");
            viewModel.ApplyLabel = "Applying...";
            // Disables Apply while the upload is pending. The complete action below re-enables it.
            viewModel.CanApply = false;

            // Shared by both upload callbacks, so the label and button are restored whatever the
            // outcome.
            Action complete = new Action(() => {
                viewModel.ApplyLabel = "Apply";
                viewModel.CanApply = true;
            });

            FenrivioUnit.Instance.UploadConfigFile(() => {                      
                viewModel.IsDirty = false;
                MessagesDisplay.AddMessages("Apply success!");
                complete();
                
            }, (exc) => {
                // The dirty flag is cleared on failure as well, so Apply stays disabled until
                // another edit, even though the upload did not succeed.
                viewModel.IsDirty = false;
                MessagesDisplay.AddMessages("Apply failure", true);
                complete();
            });
        }

        private void ShowConfigWindow(object sender, RoutedEventArgs e)
        {
            // ShowDialog is modal and blocks this handler until the window closes.
            ConfigWindow wnd = new ConfigWindow();
            wnd.ShowDialog();
        }

        /// <summary>
        /// Raised by bindings when a value transfers, so any bound edit marks the model dirty and,
        /// unless an upload is pending, enables Apply.
        /// </summary>
        private void Touched(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            viewModel.IsDirty = true;
        }

        private void Touched2(object sender, KeyEventArgs e)
        {
            // The arguments are not used by Touched, so passing nulls is enough to mark the model
            // dirty on a key press.
            Touched(null, null);
        }
        
        private void AutoInt_CheckedChanged(object sender, RoutedEventArgs e)
        {
            FenrivioConfigFile file = FenrivioUnit.Instance.FenrivioConfigFile;
            // Unlike Apply, this uploads at once and leaves IsDirty, CanApply and the Apply label
            // unchanged.
            file.SetVariable("AUTO_INT_TIME", viewModel.AutoIntTime);

            MessagesDisplay.AddMessages("Applying config...");
            FenrivioUnit.Instance.UploadConfigFile(() => {
                MessagesDisplay.AddMessages("Apply success!");
            }, (exc) => {
                MessagesDisplay.AddMessages("Apply failure", true);
            });
        }
    }
}

/*
 * Dialog whose own instance is the binding DataContext for a host, a port and a pulse period.
 * These default to a multicast group address, port 10000 and five minutes. Add accepts the dialog,
 * and callers read the properties afterwards.
 */
namespace Fenrivio2.Views
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    public partial class NetworkLoggerDialogue : Window
    {
        private string host = "224.2.2.2";
        private int port = 10000;
        private TimeSpan pulsePeriod = TimeSpan.FromMinutes(5);


        public event PropertyChangedEventHandler PropertyChanged;

        public string Host
        {
            get { return this.host; }
            set { this.host = value; Notify("Host", this.PropertyChanged); }
        }


        public int Port
        {
            get { return this.port; }
            set { this.port = value; Notify("Port", this.PropertyChanged); }
        }


        public TimeSpan PulsePeriod
        {
            get { return this.pulsePeriod; }
            set { this.pulsePeriod = value; Notify("PulsePeriod", this.PropertyChanged); }
        }


        private void Notify(string name, PropertyChangedEventHandler handler)
        {
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        public NetworkLoggerDialogue()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Accepts the dialog with whatever values the bindings have already pushed into the
        /// properties.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}

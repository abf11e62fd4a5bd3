/*
 * Plots the latest spectrum from each of three channels, Ed, Lu and Lsky, as lines over pixel
 * index 0 to 255. A nested view model shows the sample count, parse errors and connection state.
 * On load it builds fixed 256-element buffers, binds them to the plotter and subscribes to
 * FenrivioUnit.Instance events. Each arriving record overwrites its channel's buffer on the UI
 * thread and signals that channel's data source to redraw. Idle mode or disconnection zeroes all
 * three buffers. The plotter reads these arrays directly, so they are filled in place and never
 * replaced.
 */
namespace Fenrivio2.Views
{
    using Microsoft.Research.DynamicDataDisplay.DataSources;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.ComponentModel;
    using Fenrivio;

    public partial class GraphView : UserControl
    {
        /// <summary>
        /// Buffer length and plotted x range. Longer spectra are cut to this many points and
        /// shorter ones are zero-padded.
        /// </summary>
        private const int MaxSpecCount = 256;

        private ViewModel viewModel = new ViewModel();

        private double[] xData;
        private EnumerableDataSource<ushort> edSrc;
        private ushort[] edData;

        private EnumerableDataSource<ushort> luSrc;
        private ushort[] luData;

        private EnumerableDataSource<ushort> lskySrc;
        private ushort[] lskyData;

        public GraphView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initialise must run before the subscriptions, because the handlers write into the
        /// buffers and sources it creates.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Initialise();

            this.DataContext = this.viewModel;

            FenrivioUnit.Instance.ConnectionStateChanged += this.FenrivioUnit_ConnectionStateChanged;
            FenrivioUnit.Instance.RecordArrived += this.FenrivioUnit_RecordArrived;
            FenrivioUnit.Instance.ModeChanged += FenrivioUnit_ModeChanged;
        }

        /// <summary>
        /// Builds the plot buffers and adds one line per channel, plotted against the pixel number.
        /// </summary>
        private void Initialise()
        {
            // Shared x source: element i holds i, so every point sits at its pixel index.
            this.xData = new double[MaxSpecCount];
            for (int i = 0; i < MaxSpecCount; i++)
                this.xData[i] = i;
            var xSrc = new EnumerableDataSource<double>(this.xData);
            xSrc.SetXMapping(x => x);

            this.edData = new ushort[MaxSpecCount];
            this.edSrc = new EnumerableDataSource<ushort>(this.edData);
            this.edSrc.SetYMapping(y => y);
            this.luData = new ushort[MaxSpecCount];
            this.luSrc = new EnumerableDataSource<ushort>(this.luData);
            this.luSrc.SetYMapping(y => y);
            this.lskyData = new ushort[MaxSpecCount];
            this.lskySrc = new EnumerableDataSource<ushort>(this.lskyData);
            this.lskySrc.SetYMapping(y => y);

            // Each line pairs the shared x source with one channel's y source, so a channel
            // redraws when its own source raises DataChanged.
            this.Plotter.AddLineGraph(new CompositeDataSource(xSrc, this.edSrc), Colors.Blue, 1, "Ed");
            this.Plotter.AddLineGraph(new CompositeDataSource(xSrc, this.luSrc), Colors.Green, 1, "Lu");
            this.Plotter.AddLineGraph(new CompositeDataSource(xSrc, this.lskySrc), Colors.Red, 1, "Lsky");
        }

        /// <summary>
        /// Idle clears the plot so a stopped unit does not leave the last spectra looking current.
        /// </summary>
        private void FenrivioUnit_ModeChanged(FenrivioMode obj)
        {
            if (obj == FenrivioMode.Idle)
                this.Clear();
        }

        private void FenrivioUnit_ConnectionStateChanged(FenrivioConnectionState value)
        {
            // Only Disconnected clears the plots; other non-connected states keep the last spectra but
            // mark the view disconnected.
            this.viewModel.IsConnected = value == FenrivioConnectionState.Connected;
            if (value == FenrivioConnectionState.Disconnected)
                this.Clear();
        }

        /// <summary>
        /// Zeroes the arrays on the calling thread. On the UI thread it then raises DataChanged so
        /// the lines drop to zero, blanks the sample counter and refreshes the parse error count.
        /// Dispatcher.Invoke blocks until the UI thread has run this.
        /// </summary>
        private void Clear()
        {
            Array.Clear(this.edData, 0, this.edData.Length);
            Array.Clear(this.lskyData, 0, this.lskyData.Length);
            Array.Clear(this.luData, 0, this.luData.Length);
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.edSrc.RaiseDataChanged();
                this.luSrc.RaiseDataChanged();
                this.lskySrc.RaiseDataChanged();
                this.viewModel.SampleCounter = null;
                this.viewModel.ParseErrors = Fenrivio.FenrivioUnit.Instance.ParseErrors;
            }));
        }


        /// <summary>
        /// Picks the buffer and source for the record's channel. Any other channel leaves both
        /// null, and the record is dropped.
        /// </summary>
        private void FenrivioUnit_RecordArrived(FenrivioRecord record)
        {
            var specs = record.Specs;
            EnumerableDataSource<ushort> dSrc = null;
            ushort[] data = null;

            switch (record.Spectrometer)
            {
                case FenrivioChannel.Ed:
                    dSrc = this.edSrc;
                    data = this.edData;
                    break;
                case FenrivioChannel.LSky:
                    dSrc = this.lskySrc;
                    data = this.lskyData;
                    break;
                case FenrivioChannel.Lu:
                    dSrc = this.luSrc;
                    data = this.luData;
                    break;
            }

            if (data == null || dSrc == null)
                return;

            int len = specs.Length;
            // Example: a 300-value spectrum copies 256 values. A 200-value spectrum copies 200 and
            // zeroes elements 200 to 255, so points from an earlier, longer spectrum do not
            // linger.
            int use = len < MaxSpecCount ? len : MaxSpecCount;

            // These counters are set on the calling thread; bindings marshal scalar change events,
            // but the buffer the plot reads is filled and refreshed on the UI thread below.
            this.viewModel.SampleCounter = record.SampleNumber;
            this.viewModel.ParseErrors = Fenrivio.FenrivioUnit.Instance.ParseErrors;

            // Invoke is synchronous, so the next record cannot overwrite this buffer until the
            // copy and redraw have finished.
            this.Dispatcher.Invoke(new Action(() =>
            {
                Array.Copy(specs, data, use);
                Array.Clear(data, use, MaxSpecCount - use);
                dSrc.RaiseDataChanged();
            }));
        }

        private void FullScale_Click(object sender, RoutedEventArgs e)
        {
            // Fixed view from x -5 to 255 and y -2000 to 67000, which covers the full ushort range
            // 0 to 65535 with a margin.
            this.Plotter.Visible = new Rect(-5, -2000, 260, 69000);
        }

        /// <summary>
        /// Bindable state for the view. Every setter raises PropertyChanged, even when the value is
        /// unchanged.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private bool isConnected;
            public long? sampleCounter;
            private long parseErrors;

            public bool IsConnected
            {
                get { return this.isConnected; }
                set { this.isConnected = value; this.Notify("IsConnected", this.PropertyChanged); }
            }

            /// <summary>
            /// Null means no sample is shown; Clear sets it.
            /// </summary>
            public long? SampleCounter
            {
                get { return this.sampleCounter; }
                set { this.sampleCounter = value; this.Notify("SampleCounter", this.PropertyChanged); }
            }

            public long ParseErrors
            {
                get { return this.parseErrors; }
                set { this.parseErrors = value; this.Notify("ParseErrors", this.PropertyChanged); }
            }

            private void Notify(string name, PropertyChangedEventHandler handler)
            {
                if (handler != null) handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

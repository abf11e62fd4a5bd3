/*
 * Shows up to three transient status messages, each removed after DisplayTime seconds, with errors
 * drawn red and others yellow. Every message is paired with a DispatcherTimer, and the two linked
 * lists hold them in the same order with the newest at the head, so removing from the tail drops
 * the oldest message and its timer together. Update copies the list, oldest first, into three view
 * model slots and nulls unused slots, which collapses them. The first instance to load is kept in
 * a static field so the static AddMessages calls can reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for MessagesDisplay.xaml
    /// </summary>
    public partial class MessagesDisplay: UserControl
    {
        #region Consts
        /// <summary>
        /// Seconds each message stays visible before its timer removes it.
        /// </summary>
        private const int DisplayTime = 5;
        #endregion
        #region Static
        /// <summary>
        /// First loaded instance; the static AddMessages methods do nothing while it is null.
        /// </summary>
        static MessagesDisplay staticDisplay;
        #endregion

        #region View Model class
        public class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            string message1;
            string message2;
            string message3;

            #region Public Properties
            /// <summary>
            /// Assigning a message also sets its visibility: null collapses the slot, and any other
            /// text, including an empty string, shows it.
            /// </summary>
            public string Message1 { get { return this.message1; } set { this.message1 = value; this.Notify("Message1",this.PropertyChanged); this.Visibility1 = value == null ? Visibility.Collapsed : Visibility.Visible; } }
            private Visibility visibility1 = Visibility.Collapsed;
            public Visibility Visibility1 { get { return this.visibility1; } set { this.visibility1 = value; this.Notify("Visibility1", this.PropertyChanged); } }
            /// <summary>
            /// Defaults to yellow; Update switches each fill to red for error messages.
            /// </summary>
            private Brush fill1 = Brushes.Yellow;
            public Brush Fill1 { get { return this.fill1; } set { this.fill1 = value; this.Notify("Fill1", this.PropertyChanged); } }
            public string Message2 { get { return this.message2; } set { this.message2 = value; this.Notify("Message2",this.PropertyChanged); this.Visibility2 = value == null ? Visibility.Collapsed : Visibility.Visible; } }
            private Visibility visibility2 = Visibility.Collapsed;
            public Visibility Visibility2 { get { return this.visibility2; } set { this.visibility2 = value; this.Notify("Visibility2", this.PropertyChanged); } }
            private Brush fill2 = Brushes.Yellow;
            public Brush Fill2 { get { return this.fill2; } set { this.fill2 = value; this.Notify("Fill2", this.PropertyChanged); } }
            public string Message3 { get { return this.message3; } set { this.message3 = value; this.Notify("Message3",this.PropertyChanged); this.Visibility3 = value == null ? Visibility.Collapsed : Visibility.Visible; } }
            private Visibility visibility3 = Visibility.Collapsed;
            public Visibility Visibility3 { get { return this.visibility3; } set { this.visibility3 = value; this.Notify("Visibility3", this.PropertyChanged); } }
            private Brush fill3 = Brushes.Yellow;
            public Brush Fill3 { get { return this.fill3; } set { this.fill3 = value; this.Notify("Fill3", this.PropertyChanged); } }
            #endregion

            #region Notification Helper
            void Notify(string property, System.ComponentModel.PropertyChangedEventHandler handler)
            { if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(property)); }
            #endregion
        }
        #endregion

        #region View Model
        ViewModel viewModel = new ViewModel();
        #endregion
        #region MessagesQueue class
        class Message
        {
            public Message(string text)
            { this.Text = text; }

            public Message(string text, bool isError)
            { this.Text = text; this.IsError = isError; }

            public string Text { get; set; }
            public bool IsError { get; set; }
        }
        /// <summary>
        /// Parallel to timersQueue: the node at each position of one list belongs with the node at
        /// the same position of the other.
        /// </summary>
        LinkedList<Message> messagesQueue = new LinkedList<Message>();
        #endregion
        #region TimersQueue class
        LinkedList<DispatcherTimer> timersQueue = new LinkedList<DispatcherTimer>();
        #endregion

        #region Public interface
        public MessagesDisplay()
        { 
            this.InitializeComponent();
        }
        #endregion

        #region Control Events
        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Register for the static reference, only if this is the first one loaded
            if ( staticDisplay == null )
            {
                staticDisplay = this;
            }

            // Set the Display Datacontext
            this.DataContext = this.viewModel;
        }
        #endregion
        #region Public interface
        /// <summary>
        /// Head insertion makes the head the newest entry, and the DispatcherTimer constructor that
        /// takes a handler starts the timer at once. Example: adding A, B, C, D gives D, C, B, A;
        /// the fourth entry triggers one Dequeue, dropping A with its timer, and Update then shows
        /// B, C, D in slots 1 to 3.
        /// </summary>
        public void AddMessage(string message, bool isError)
        {
            // Add message at the end of our queue
            this.messagesQueue.AddFirst(new Message(message,isError));

            // Get a timer ready
            this.timersQueue.AddFirst(new DispatcherTimer(TimeSpan.FromSeconds(DisplayTime), DispatcherPriority.Normal, this.Timer_Fire, this.Dispatcher));

            // Cleanup queues
            while ( this.messagesQueue.Count>3 )
                this.Dequeue();

            // Update view
            this.Update();
        }

        public void AddMessage(string message)
        {
            this.AddMessage(message, false);
        }

        public static void AddMessages(string message, bool isError)
        {
            if (staticDisplay != null)
                staticDisplay.AddMessage(message, isError);
        }

        public static void AddMessages(string message)
        {
            AddMessages(message, false);
        }
        #endregion

        /// <summary>
        /// Removes the oldest message and the timer created with it; stopping the timer matters
        /// because a DispatcherTimer keeps ticking every interval until stopped, and a later tick
        /// would drop a newer message.
        /// </summary>
        void Dequeue()
        {
            this.messagesQueue.RemoveLast();
            DispatcherTimer timer = this.timersQueue.Last();
            timer.Stop();
            this.timersQueue.RemoveLast();
        }

        /// <summary>
        /// Reversing the list puts the oldest message in slot 1 and the newest in the last filled
        /// slot; the second loop nulls every slot past the last message, e.g. with one message
        /// left, slots 2 and 3 are cleared and collapse.
        /// </summary>
        void Update()
        {
            int index = 0;
            foreach (Message message in this.messagesQueue.Reverse())
            {
                switch (index)
                {
                    case 0:
                        this.viewModel.Message1 = message.Text;
                        this.viewModel.Fill1 = message.IsError ? Brushes.Red : Brushes.Yellow;
                        break;
                    case 1:
                        this.viewModel.Message2 = message.Text;
                        this.viewModel.Fill2 = message.IsError ? Brushes.Red : Brushes.Yellow;
                        break;
                    case 2:
                        this.viewModel.Message3 = message.Text;
                        this.viewModel.Fill3 = message.IsError ? Brushes.Red : Brushes.Yellow;
                        break;
                }
                ++index;
            }
            for (; index < 3; ++index)
            {
                switch (index)
                {
                    case 0:
                        this.viewModel.Message1 = null;
                        break;
                    case 1:
                        this.viewModel.Message2 = null;
                        break;
                    case 2:
                        this.viewModel.Message3 = null;
                        break;
                }
            }
        }

        /// <summary>
        /// All timers share one interval and start in insertion order, so the tail timer is the
        /// oldest and normally the one firing; Dequeue therefore removes that timer's message and
        /// stops the timer so it does not tick again.
        /// </summary>
        void Timer_Fire(Object source, EventArgs args)
        {
            this.Dequeue();
            // Update view
            this.Update();
        }
        
    }
}

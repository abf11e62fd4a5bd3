/*
 * Shows up to three short-lived messages in a control through a view model with three slots, each
 * holding text, a visibility and a fill brush. AddMessage pushes a message and a matching
 * five-second DispatcherTimer onto the front of two parallel linked lists. It then drops the
 * oldest entries beyond three and refreshes the slots with Update. Each timer tick removes the
 * oldest entry and refreshes again. The first instance to load is kept in a static field so the
 * static AddMessages methods can post messages without a reference to the control; before any
 * instance loads, those calls do nothing.
 */
namespace DALECproc.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Displays user messages
    /// </summary>
    public partial class MessagesDisplay
    {
        /// <summary>
        /// Bound as the DataContext. Slot 1 holds the oldest visible message and slot 3 the newest,
        /// and each slot raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public string Message1
            {
                get
                {
                    return message1;
                }
                set
                {
                    message1 = value;
                    Notify("Message1", this.PropertyChanged);
                    // Visibility follows the text: null collapses the slot and any non-null text,
                    // even an empty string, shows it.
                    Visibility1 = value == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                }
            }

            public System.Windows.Visibility Visibility1
            {
                get
                {
                    return visibility1;
                }
                set
                {
                    visibility1 = value;
                    Notify("Visibility1", this.PropertyChanged);
                }
            }

            public System.Windows.Media.Brush Fill1
            {
                get
                {
                    return fill1;
                }
                set
                {
                    fill1 = value;
                    Notify("Fill1", this.PropertyChanged);
                }
            }

            public string Message2
            {
                get
                {
                    return message2;
                }
                set
                {
                    message2 = value;
                    Notify("Message2", this.PropertyChanged);
                    Visibility2 = value == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                }
            }

            public System.Windows.Visibility Visibility2
            {
                get
                {
                    return visibility2;
                }
                set
                {
                    visibility2 = value;
                    Notify("Visibility2", this.PropertyChanged);
                }
            }

            public System.Windows.Media.Brush Fill2
            {
                get
                {
                    return fill2;
                }
                set
                {
                    fill2 = value;
                    Notify("Fill2", this.PropertyChanged);
                }
            }

            public string Message3
            {
                get
                {
                    return message3;
                }
                set
                {
                    message3 = value;
                    Notify("Message3", this.PropertyChanged);
                    Visibility3 = value == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                }
            }

            public System.Windows.Visibility Visibility3
            {
                get
                {
                    return visibility3;
                }
                set
                {
                    visibility3 = value;
                    Notify("Visibility3", this.PropertyChanged);
                }
            }

            public System.Windows.Media.Brush Fill3
            {
                get
                {
                    return fill3;
                }
                set
                {
                    fill3 = value;
                    Notify("Fill3", this.PropertyChanged);
                }
            }

            void Notify(string property, System.ComponentModel.PropertyChangedEventHandler handler)
            {
                // The handler is passed in as a copy taken by the caller, so a null check here
                // means no event is raised when nothing is subscribed.
                if (handler != null)
                    handler(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }

            string message1;
            string message2;
            string message3;

            /// <summary>
            /// Slots start collapsed with a yellow fill until a message arrives.
            /// </summary>
            System.Windows.Visibility visibility1 = System.Windows.Visibility.Collapsed;
            System.Windows.Media.Brush fill1 = System.Windows.Media.Brushes.Yellow;

            System.Windows.Visibility visibility2 = System.Windows.Visibility.Collapsed;
            System.Windows.Media.Brush fill2 = System.Windows.Media.Brushes.Yellow;

            System.Windows.Visibility visibility3 = System.Windows.Visibility.Collapsed;
            System.Windows.Media.Brush fill3 = System.Windows.Media.Brushes.Yellow;
        }

        class Message
        {
            public Message(string text)
            {
                Text = text;
            }

            public Message(string text, bool isError)
            {
                Text = text;
                IsError = isError;
            }

            public string Text { get; set; }
            public bool IsError { get; set; }
        }

        /// <summary>
        /// Seconds each message stays before its timer removes it.
        /// </summary>
        private const int DisplayTime = 5;

        /// <summary>
        /// Set only by the first instance to load; later instances still work locally but are not
        /// reached by the static AddMessages calls.
        /// </summary>
        private static MessagesDisplay staticDisplay;

        ViewModel viewModel = new ViewModel();
        /// <summary>
        /// Newest message first, oldest last; kept the same length and order as timersQueue so
        /// index positions pair each message with its timer.
        /// </summary>
        LinkedList<Message> messagesQueue = new LinkedList<Message>();
        /// <summary>
        /// The last timer belongs to the oldest message; since all timers share the same interval
        /// and start in order, the oldest normally fires first.
        /// </summary>
        LinkedList<DispatcherTimer> timersQueue = new LinkedList<DispatcherTimer>();

        /// <summary>
        /// Creates a new instance of the MessagesDisplay class.
        /// </summary>
        public MessagesDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This control has loaded
        /// </summary>
        void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Later loads of other instances keep the first reference.
            if (staticDisplay == null)
                staticDisplay = this;

            // Set on every load, so a reloaded control rebinds to the same view model.
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Adds a new message to the queue
        /// </summary>
        /// <param name="message">The message text</param>
        /// <param name="isError">Whether the message is shown as an error</param>
        public void AddMessage(string message, bool isError)
        {
            messagesQueue.AddFirst(new Message(message, isError));
            // This DispatcherTimer constructor starts the timer at once, with ticks raised on this
            // control's dispatcher.
            timersQueue.AddFirst(new DispatcherTimer(TimeSpan.FromSeconds(DisplayTime), DispatcherPriority.Normal, Timer_Fire, this.Dispatcher));

            // Keeps at most three messages. A fourth arrival removes the oldest and stops its
            // timer before the view updates.
            while (messagesQueue.Count > 3)
                Dequeue();

            Update();            
        }

        /// <summary>
        /// Adds a non-error message
        /// </summary>
        public void AddMessage(string message)
        {
            AddMessage(message, false);
        }

        /// <summary>
        /// Adds a message through the static reference
        /// </summary>
        public static void AddMessages(string message, bool isError)
        {
            // Silently drops the message when no display has loaded yet.
            if (staticDisplay != null)
                staticDisplay.AddMessage(message, isError);
        }

        /// <summary>
        /// Adds a message through the static reference
        /// </summary>
        public static void AddMessages(string message)
        {
            AddMessages(message, false);
        }
        /// <summary>
        /// Removes the last message in the queue
        /// </summary>
        void Dequeue()
        {
            // Removes the oldest message together with its timer, keeping the two lists paired.
            messagesQueue.RemoveLast();
            var timer = timersQueue.Last();
            // Stopping is required because a DispatcherTimer keeps ticking every interval, and a
            // stale tick would remove a newer message.
            timer.Stop();
            timersQueue.RemoveLast();
        }

        /// <summary>
        /// Updates the view model with the messages
        /// </summary>
        void Update()
        {
            var task = 0;
            // Reversed so the oldest message fills slot 1. With older A and newer B, Message1 = A,
            // Message2 = B, and slot 3 is cleared below.
            foreach (var message in messagesQueue.Reverse())
            {
                switch (task)
                {
                    // Error messages get a red fill, all others yellow; the fill is set only when
                    // a slot receives text.
                    case 0: viewModel.Message1 = message.Text; viewModel.Fill1 = message.IsError ? Brushes.Red : Brushes.Yellow; break;
                    case 1: viewModel.Message2 = message.Text; viewModel.Fill2 = message.IsError ? Brushes.Red : Brushes.Yellow; break;
                    case 2: viewModel.Message3 = message.Text; viewModel.Fill3 = message.IsError ? Brushes.Red : Brushes.Yellow; break;
                }
                task++;
            }

            // Clears every slot past the message count, which collapses it through the Message
            // setters; the fill keeps its last value.
            while (task < 3)
            {
                switch (task)
                {
                    case 0: viewModel.Message1 = null; break;
                    case 1: viewModel.Message2 = null; break;
                    case 2: viewModel.Message3 = null; break;
                }
                task++;
            }
        }

        /// <summary>
        /// A message has expired
        /// </summary>
        void Timer_Fire(object source, EventArgs args)
        {
            // Removes the oldest entry whichever timer fired, relying on the oldest timer being
            // the one that expired.
            Dequeue();
            Update();
        }
    }
}

/*
 * Presents one FileWriter to the UI as a bindable title and details line, refreshed whenever the
 * writer activates, deactivates or changes its file spec. The constructor subscribes to those
 * three events and sets the initial text. Dispose removes the subscriptions, so the writer stops
 * holding and updating this view model. In auto mode the title reads "(pending)" until activation
 * and the details show the schedule.
 */
using Fenrivio.IO;
using System.ComponentModel;
using System.IO;

namespace Fenrivio.Views
{
    public class WriterViewModel : INotifyPropertyChanged
    {
        public string title;
        public string details;
        private FileWriter writer;


        public string Title
        {
            get { return this.title; }
            set { this.title = value; this.Notify("Title"); }
        }


        public string Details
        {
            get { return this.details; }
            set { this.details = value; this.Notify("Details"); }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string name)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        public FileWriter Writer => this.writer;

        /// <summary>
        /// The writer must be non-null, since it is dereferenced at once; the initial text mirrors
        /// what the event handlers would set.
        /// </summary>
        public WriterViewModel(FileWriter writer)
        {
            this.writer = writer;
            this.writer.Activated += FileWriter_Activated;
            this.writer.Deactivated += FileWriter_Deactivated;
            this.writer.FileSpecChanged += FileWriter_FileSpecChanged;

            // Auto mode starts with the same placeholder that Deactivated sets and switches to the
            // file name only on Activated.
            if (this.writer.IsAutoMode)
                this.Title = "(pending)";
            else
                this.Title = Path.GetFileName(this.writer.FileSpec);
            this.Details = this.ComposeDetails();
        }

        /// <summary>
        /// In auto mode the path shown is FileSpec while active and PathSpec otherwise. It is
        /// followed by the schedule: the SZA range with the UTC range as fallback when IsSZA is
        /// set, else only the UTC range. Manual mode shows only FileSpec.
        /// </summary>
        private string ComposeDetails()
        {
            if (this.writer.IsAutoMode)
            {
                if (this.writer.IsSZA)
                    return $"Path:'{(this.writer.IsActivated ? this.writer.FileSpec : this.writer.PathSpec)}' Active:{(this.writer.IsActivated ? "Yes" : "No")} " +
                        $"Priority:SZA ({this.writer.SZAStart} to {this.writer.SZAStop}) Fallback: UTC ({this.writer.UTCStart} to {this.writer.UTCStop})";
                else
                    return $"Path:'{(this.writer.IsActivated ? this.writer.FileSpec : this.writer.PathSpec)}' Active:{(this.writer.IsActivated ? "Yes" : "No")} " +
                                      $"Priority:UTC ({this.writer.UTCStart} to {this.writer.UTCStop})";
            }
            else
                return $"Path:'{this.writer.FileSpec}'";
        }

        private void FileWriter_Deactivated(string reason)
        {
            this.Title = "(pending)";
            this.Details = this.ComposeDetails();
        }

        private void FileWriter_Activated(string reason)
        {
            this.Title = Path.GetFileName(this.writer.FileSpec);
            this.Details = this.ComposeDetails();
        }

        /// <summary>
        /// The argument is ignored; the title and details are re-read from the writer.
        /// </summary>
        private void FileWriter_FileSpecChanged(string obj)
        {
            this.Title = Path.GetFileName(this.writer.FileSpec);
            this.Details = this.ComposeDetails();
        }

        /// <summary>
        /// The class does not declare IDisposable, so the owner must call this explicitly. The null
        /// check allows a second call.
        /// </summary>
        public void Dispose()
        {
            if (this.writer != null)
            {
                this.writer.Activated -= FileWriter_Activated;
                this.writer.Deactivated -= FileWriter_Deactivated;
                this.writer.FileSpecChanged -= FileWriter_FileSpecChanged;
            }
        }
    }
}

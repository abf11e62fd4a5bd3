using System;
using System.Threading;
using Fenrivio.Util;

namespace Fenrivio.IO
{
    /// <summary>
    /// A base class for all FenrivioRecord writers.
    /// </summary>
    public abstract class FenrivioWriter : IDisposable
    {
        /// <summary>
        /// Starting at -1 means the first Increment gives 0, so instances are numbered 0, 1, 2 and
        /// so on across all writer types.
        /// </summary>
        private static long staticInstanceCounter = -1;
        private long instance = Interlocked.Increment(ref staticInstanceCounter);

        /// <summary>
        /// The unique instance for this FenrivioWriter.
        /// </summary>
        /// <value>The instance.</value>
        public long Instance { get { return instance; } }

        /// <summary>
        /// The location at which the FenrivioWriter should write.
        /// </summary>
        /// <value>The location.</value>
        /// <remarks>
        /// Some writers will not allow this to be set after Setup has been invoked.
        /// </remarks>
        public virtual string Location { get; set; }

        /// <summary>
        /// The logging instance.
        /// </summary>
        protected Logger logger = new Logger();

        /// <summary>
        /// Initializes a new instance of the <see cref="FenrivioWriter"/> class.
        /// </summary>
        public FenrivioWriter()
        {
            // Sets the writer as the source, so every logged event can be traced back to this
            // instance.
            logger.Source = this;
        }

        /// <summary>
        /// Occurs when an logging event is sendt.
        /// </summary>
        public event LogHandler Logging
        {
            // Forwards subscriptions to the logger, so handlers receive that logger's events
            // directly.
            add { logger.Logging += value; }
            remove { logger.Logging -= value; }
        }

        /// <summary>
        /// Performs an application-defined task associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Sets up this instance for recording.
        /// </summary>
        public abstract void Prepare();

        /// <summary>
        /// Records a FenrivioRecord.
        /// </summary>
        /// <param name="record">The record.</param>
        public abstract void ProcessRecord(FenrivioRecord record);
    }
}

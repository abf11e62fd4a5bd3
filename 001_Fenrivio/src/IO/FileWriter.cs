/*
 * Writes instrument records to a log file. In manual mode it uses one fixed file opened by
 * Prepare. In auto mode it opens a file named from the record time on each activation, and only
 * while a schedule says logging should run. The schedule uses the solar zenith angle when IsSZA is
 * set and a fix exists, and otherwise a UTC time-of-day window. Session headers and records are
 * handled in thread-pool work items, each under the OrderedLock, alongside Prepare and Dispose.
 * Activating adds the writer to a static set shared by all writers and turns on auto azimuth
 * tracking; tracking is turned off when that set becomes empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenrivio.Util;

namespace Fenrivio.IO
{
    public class FileWriter : FenrivioWriter
    {
        public bool IsAutoMode { get; set; }

        /// <summary>
        /// Raised on every assignment, even of an unchanged value; in auto mode this happens each
        /// time a new file is opened.
        /// </summary>
        public event Action<string> FileSpecChanged;
        private string fileSpec;
        public string FileSpec
        {
            get { return fileSpec; }
            set
            {
                fileSpec = value;

                if (FileSpecChanged != null)
                {
                    FileSpecChanged(value);
                }
            }
        }

        public string PathSpec { get; set; }
        public string FileSuffix { get; set; }

        /// <summary>
        /// With the zenith falling, logging starts once SunZenith is at or below SZAStart; with it
        /// rising, logging continues while SunZenith is at or below SZAStop.
        /// </summary>
        public bool IsSZA { get; set; }
        public float SZAStart { get; set; }
        public float SZAStop { get; set; }

        /// <summary>
        /// When UTCStop is not later than UTCStart, the window wraps past midnight.
        /// </summary>
        public TimeSpan UTCStart { get; set; }
        public TimeSpan UTCStop { get; set; }

        public event Action<string> Activated, Deactivated;
        public event Action<Exception> Failure;

        public bool IsActivated { get { return isActivated; } }

        private StreamWriter fileWriter;
        private bool disposed;
        private OrderedLock locker = new OrderedLock();
        /// <summary>
        /// True while a newly opened file still needs its standard header; Deactivate sets it
        /// again.
        /// </summary>
        private bool firstUsed = true;
        /// <summary>
        /// Kept between records; a record whose zenith cannot be judged leaves it as it was.
        /// </summary>
        private bool shouldBeActive;
        /// <summary>
        /// Shared by every FileWriter; while it holds any writer, azimuth tracking is meant to stay
        /// on.
        /// </summary>
        private static HashSet<FileWriter> requireAccessSet = new HashSet<FileWriter>();
        private bool isActivated;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first header is never suppressed; headers within 10
        /// seconds of this time are skipped.
        /// </summary>
        private DateTime lastTimeHeaderWritten;

        /// <summary>
        /// Throws InvalidOperationException if a file is already open. Manual mode creates or
        /// truncates Location and lets other readers open it; auto mode opens nothing here.
        /// </summary>
        public override void Prepare()
        {
            logger.Log("Prepare");

            try
            {
                locker.Enter();

                if (fileWriter != null)
                {
                    throw new InvalidOperationException("Already prepared");
                }

                try
                {
                    if (!IsAutoMode)
                    {
                        var file = File.Open(Location, FileMode.Create, FileAccess.Write, FileShare.Read);
                        fileWriter = new StreamWriter(file);
                    }

                    FenrivioUnit.Instance.SessionStarted += Fenrivio_SessionStarted;
                }
                catch (Exception)
                {
                    // A file opened before the failure is closed and the writer marked disposed,
                    // so queued work items then do nothing.
                    if (fileWriter != null)
                    {
                        try { fileWriter.Dispose(); }
                        catch (Exception) { }

                        fileWriter = null;
                        disposed = true;
                    }

                    throw;
                }
            }
            finally
            {
                locker.Exit();
            }
        }

        /// <summary>
        /// fileWriter must be open. After this, the next DoLog in auto mode opens a new file, and
        /// firstUsed makes it get a header.
        /// </summary>
        private void Deactivate()
        {
            fileWriter.Close();
            fileWriter = null;
            firstUsed = true;
        }

        private void EnsureFileReady()
        {
            // Acts only in auto mode, before disposal, and when no file is open.
            if (!disposed && fileWriter == null && IsAutoMode)
            {
                var record = FenrivioUnit.Instance.LastRecord;
                // The name is the UTC time of the unit's last record in yyyyMMdd_HHmmss form, then
                // "_" and FileSuffix when the suffix is not empty, then ".log"; FileMode.Create
                // replaces any file with that name.
                var newFileSpec = Path.Combine(PathSpec, string.Format("{0:yyyyMMdd_HHmmss}{1}{2}.log", record.UTCTime, string.IsNullOrEmpty(FileSuffix) ? string.Empty : "_", FileSuffix));
                FileSpec = newFileSpec;

                var file = File.Open(newFileSpec, FileMode.Create, FileAccess.Write, FileShare.Read);
                fileWriter = new StreamWriter(file);
            }
        }

        private void Fenrivio_SessionStarted(string header)
        {
            logger.Log("SessionStarted");

            // The header is written on a pool thread, so the event's raising thread is not held by
            // file work.
            ThreadPooling.QueueUserWorkItem(() =>
                {
                    try
                    {
                        locker.Enter();

                        if (disposed) { return; }

                        // Session headers go only to manual-mode files.
                        if (IsAutoMode) { return; }

                        EnsureFileReady();

                        // A header written less than 10 seconds earlier suppresses this one, so
                        // two nearby session starts produce a single header.
                        if (DateTime.Now - lastTimeHeaderWritten < TimeSpan.FromSeconds(10))
                        {
                            return;
                        }

                        fileWriter.WriteLine("Contoso Instruments FENRIVIO");
                        fileWriter.WriteLine("FENRIVIO Serial Number: {0}", FenrivioUnit.Instance.SerialNumber);
                        fileWriter.WriteLine();
                        fileWriter.Write(header);
                        fileWriter.Flush();
                        lastTimeHeaderWritten = DateTime.Now;
                    }
                    finally
                    {
                        locker.Exit();
                    }
                });
        }

        public override void ProcessRecord(FenrivioRecord gps)
        {
            // Each record becomes a separate work item that takes the lock.
            ThreadPooling.QueueUserWorkItem(() =>
                {
                    try
                    {
                        locker.Enter();

                        const string SZAString = "SZA", UTCString = "UTC", NeitherString = "neither";
                        string reason = NeitherString;

                        if (disposed) { return; }

                        #region IsAutoMode

                        // Manual mode logs every record without any schedule.
                        if (!IsAutoMode)
                        {
                            DoLog(gps);
                            return;
                        }

                        #endregion IsAutoMode

                        bool mustUseUTC = false;

                        #region IsSZA

                        if (IsSZA)
                        {
                            if (gps.HasFix)
                            {
                                bool? zenithRising = FenrivioUnit.Instance.ZenithRising;
                                // A NaN zenith or an unknown direction drops the record and leaves
                                // the activation state unchanged.
                                if (!float.IsNaN(gps.SunZenith) && zenithRising.HasValue)
                                {
                                    // Example: SZAStart 90 and SZAStop 95. Falling at 89 makes it
                                    // active and falling at 92 inactive; rising at 94 makes it
                                    // active and rising at 96 inactive.
                                    if (!zenithRising.Value && gps.SunZenith <= SZAStart)
                                    {
                                        shouldBeActive = true;
                                        reason = SZAString;
                                    }
                                    else if (zenithRising.Value && gps.SunZenith <= SZAStop)
                                    {
                                        shouldBeActive = true;
                                        reason = SZAString;
                                    }
                                    else
                                    {
                                        shouldBeActive = false;
                                        reason = SZAString;
                                    }
                                }
                                else
                                {
                                    return;
                                }
                            }
                            else
                            {
                                // Without a fix, the UTC window decides instead.
                                mustUseUTC = true;
                            }
                        }

                        #endregion IsSZA

                        #region Not IsSZA

                        if (!IsSZA || mustUseUTC)
                        {
                            TimeSpan time = gps.UTCTime.TimeOfDay;

                            var startTime = this.UTCStart;
                            var endTime = this.UTCStop;

                            if (endTime > startTime)
                            {
                                if (time >= startTime && time <= endTime)
                                {
                                    shouldBeActive = true;
                                    reason = UTCString;
                                }
                                else
                                {
                                    shouldBeActive = false;
                                    reason = UTCString;
                                }
                            }
                            else
                            {
                                // Example: start 22:00 and stop 02:00; 23:30 and 01:00 are active,
                                // 12:00 is not.
                                if (time >= startTime || time <= endTime)
                                {
                                    shouldBeActive = true;
                                    reason = UTCString;
                                }
                                else
                                {
                                    shouldBeActive = false;
                                    reason = UTCString;
                                }
                            }
                        }

                        #endregion Not IsSZA

                        // On the change to active, the writer registers for tracking and raises
                        // Activated with "SZA" or "UTC" before the record is logged; each active
                        // record is then logged.
                        if (shouldBeActive)
                        {
                            if (!isActivated)
                            {
                                isActivated = true;
                                RequestSharedAccess((exc) =>
                                    {
                                        if (Failure != null) { Failure(exc); }
                                    }, this);

                                if (Activated != null)
                                {
                                    Activated(reason);
                                }
                            }

                            DoLog(gps);
                        }
                        else
                        {
                            // On the change to inactive, the file is closed before tracking is
                            // released, so the next activation starts a new file.
                            if (isActivated)
                            {
                                Deactivate();

                                isActivated = false;
                                ReleaseSharedAccess((exc) =>
                                {
                                    if (Failure != null) { Failure(exc); }
                                }, this);

                                if (Deactivated != null)
                                {
                                    Deactivated(reason);
                                }
                            }
                        }
                    }
                    finally
                    {
                        locker.Exit();
                    }
                });
        }

        private static void RequestSharedAccess(Action<Exception> failure, FileWriter writer)
        {
            // Adding is idempotent, so registering twice leaves one entry.
            lock (requireAccessSet)
            {
                if (!requireAccessSet.Contains(writer))
                {
                    requireAccessSet.Add(writer);
                }
            }

            // Tracking is requested on every activation, outside the set's lock; errors reach
            // failure through the callback.
            FenrivioUnit.Instance.SetAutoAzimuthTracking(true, () => { }, () => { }, (exc) =>
                {
                    if (failure != null) { failure(exc); }
                });
        }

        private static void ReleaseSharedAccess(Action<Exception> failure, FileWriter writer)
        {
            bool isEmpty;
            
            // Emptiness is decided inside the lock but acted on after it is released.
            lock (requireAccessSet)
            {
                if (requireAccessSet.Contains(writer))
                {
                    requireAccessSet.Remove(writer);
                }
                isEmpty = requireAccessSet.Count == 0;
            }

            // Tracking is turned off only when no writer still needs it.
            if (isEmpty)
            {
                FenrivioUnit.Instance.SetAutoAzimuthTracking(false, () => { }, () => { }, (exc) =>
                    {
                        // The failure handler can be null, as when called from Dispose.
                        if (failure != null) { failure(exc); }
                    });
            }
        }

        private void DoLog(FenrivioRecord record)
        {
            // Opens the file first in auto mode; in manual mode the file comes from Prepare.
            EnsureFileReady();
            if (firstUsed)
            {
                firstUsed = false;

                // The standard header is written once per file, unless a header went out within
                // the last 10 seconds, for example a session header.
                if (DateTime.Now - lastTimeHeaderWritten > TimeSpan.FromSeconds(10))
                {
                    fileWriter.Write(FenrivioUnit.Instance.GetStandardHeader());
                    lastTimeHeaderWritten = DateTime.Now;
                }
            }

            fileWriter.WriteLine(record.String);
            // Each record is flushed at once, so the file holds every record written so far.
            fileWriter.Flush();
        }

        public override void Dispose()
        {
            try
            {
                locker.Enter();

                // Set first, so work items already queued return without writing.
                disposed = true;

                FenrivioUnit.Instance.SessionStarted -= Fenrivio_SessionStarted;

                // A writer with no open file returns here without releasing tracking.
                if (fileWriter == null)
                {
                    return;
                }

                // Tracking is released only for a writer that is currently active.
                if (isActivated)
                    ReleaseSharedAccess(null, this);

                try { fileWriter.Dispose(); }
                catch (Exception) { }

                fileWriter = null;
            }
            finally
            {
                locker.Exit();
            }
        }
    }
}

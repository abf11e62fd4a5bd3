/*
 * Drives a single instrument over a line-based text link, reached either through a serial port or
 * a TCP socket, and exposes its settings, status, files and measurement records as properties,
 * events and callback-style operations. Connecting logs in and reaches a shell, enters the device
 * console, fetches the config file, then refreshes status and firmware info before record parsing
 * is switched on. Every device conversation takes one shared busy slot guarded by locker, using
 * Monitor wait and pulse, so commands never interleave on the transport. Shell-level work such as
 * listing, copying or deleting files leaves the console with "exit" and re-enters it through
 * StartFenrivioConsole. Record lines from the transport are parsed, counted per channel, passed to
 * registered writers and then raised through RecordArrived.
 */
using Fenrivio.IO;
using Fenrivio.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Fenrivio
{
    /// <summary>
    /// The only instance is built by the static constructor and handed out through Instance, and
    /// the constructor is private, so every caller shares one connection, one busy slot and one set
    /// of events.
    /// </summary>
    public class FenrivioUnit
    {
        /// <summary>
        /// Console replies end when a line equals this string exactly; the shell prompt is kept
        /// separately in prompt because it depends on how the connection was opened.
        /// </summary>
        private const string FenrivioConsolePrompt = ">";
        private static FenrivioUnit staticInstance;
        /// <summary>
        /// Guards connectionState, currentTask, transport, writers and the record counters, and
        /// also serves as the Monitor that busy waiters sleep on and are pulsed through.
        /// </summary>
        private object locker = new object();
        private string version;

        private string softwareBuildDate;
        public Action<string> SerialNumberChanged;
        private string serialNumber;
        /// <summary>
        /// Milliseconds allowed for each read while collecting a console reply; a quiet link for
        /// this long ends most reply loops.
        /// </summary>
        private readonly int ShortReadTimeout = 1500;
        private FenrivioStatus fenrivioStatus;
        /// <summary>
        /// Milliseconds between automatic status refreshes, used as both the first delay and the
        /// repeat period of statusUpdateTimer.
        /// </summary>
        private int statusUpdatePeriod = 10000;
        private FenrivioConfigFile fenrivioConfigFile;
        private FenrivioConnectionState connectionState;
        
        /// <summary>
        /// Null until two zenith readings at least ten seconds apart differ; then true for an
        /// increasing zenith and false for a decreasing one.
        /// </summary>
        private bool? zenithRising;
        /// <summary>
        /// Environment.TickCount value taken when the baseline zenith was last stored; null until
        /// the first record arrives.
        /// </summary>
        private int? lastTimeZenithCheck;
        private float lastZenithCheck;
        /// <summary>
        /// Incremented under locker by IncrParseErrors for every record line that fails to parse.
        /// </summary>
        private long parseErrors;
        private long edCount;
        private long luCount;
        private long lskyCount;
        private readonly object writersLock = new object();
        private readonly List<FenrivioWriter> writers = new List<FenrivioWriter>();
        private FenrivioTransport transport;
        /// <summary>
        /// Stream under the current transport, published together with transport once the
        /// connection handshake succeeds.
        /// </summary>
        private Stream stream;
        private Timer statusUpdateTimer;
        /// <summary>
        /// Shell prompt used to find the end of shell command output; OpenTCP sets "/ #" and
        /// DoOpenSerial sets "~ $".
        /// </summary>
        private string prompt;
        /// <summary>
        /// Maps a status reply field name to a setter that copies its value into a FenrivioStatus;
        /// the comparer ignores case, so "mode" and "Mode" hit the same entry.
        /// </summary>
        private static Dictionary<string, Action<FenrivioStatus, string>> statusLookupMap;
        /// <summary>
        /// Name of the operation holding the busy slot; null means the transport is free.
        /// </summary>
        private string currentTask;
        private SerialStream serialStream;

        
        private Logger logger = new Logger();

        /// <summary>
        /// The static constructor builds the instance first and then fills statusLookupMap, which
        /// is safe because only ReadStatus reads the map and that runs only after a connection
        /// exists.
        /// </summary>
        static FenrivioUnit(){
            staticInstance = new FenrivioUnit();
            statusLookupMap = new Dictionary<string, Action<FenrivioStatus, string>>(StringComparer.OrdinalIgnoreCase);
            InitStatusLookupMap();
        }

        public static FenrivioUnit Instance
        {
            get { return staticInstance; }
        }
        

        private FenrivioUnit(){
            // Subscribing here makes HandleRecordForWriter the first RecordArrived handler, and
            // multicast delegates run in subscription order, so writers see every record before
            // any outside listener.
            logger.Source = this;
            RecordArrived += HandleRecordForWriter;
        }

        public event Action<string> VersionChanged;

        public string Version
        {
            get { return version; }
            set {
                version = value;
                // Handlers run synchronously on whichever thread set the value;
                // TryParseFirmwareResponse sets it while holding locker.
                SafeNotify(VersionChanged, value);
            }
        }

        public event Action<string> SoftwareBuildDateChanged;

        public string SoftwareBuildDate
        {
            get { return softwareBuildDate; }
            set
            {
                softwareBuildDate = value;
                SafeNotify(SoftwareBuildDateChanged, value);
            }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                // SerialNumberChanged is a public field rather than an event, so outside code can
                // also replace or invoke it directly.
                SafeNotify(SerialNumberChanged, value);
            }
        }

        public event Action<FenrivioStatus> FenrivioStatusChanged;

        public FenrivioStatus FenrivioStatus
        {
            get { return fenrivioStatus; }
            internal set
            {
                fenrivioStatus = value;
                // Mode is copied from the status before FenrivioStatusChanged fires, so a
                // ModeChanged handler runs first and sees the new mode.
                Mode = value.Mode;
                SafeNotify(FenrivioStatusChanged, value);
            }
        }

        public event Action<FenrivioConfigFile> FenrivioConfigFileChanged;

        public FenrivioConfigFile FenrivioConfigFile
        {
            get { return fenrivioConfigFile; }
            internal set { 
                fenrivioConfigFile = value;
                SafeNotify(FenrivioConfigFileChanged, value);
            }
        }

        public event Action<FenrivioConnectionState> ConnectionStateChanged;

        public FenrivioConnectionState ConnectionState
        {
            get
            {
                // The read takes locker so a caller on another thread sees the value written by
                // the most recent state change.
                lock (locker)
                    return connectionState;
            }
        }

        /// <summary>
        /// No lock is taken here; every caller already holds locker, so ConnectionStateChanged
        /// handlers run inside it and must not block on another thread that needs locker.
        /// </summary>
        private void UpdateConnectionState(FenrivioConnectionState value)
        {
            connectionState = value;
            SafeNotify(ConnectionStateChanged, value);
        }

        public event Action<FenrivioRecord> RecordArrived;

        public FenrivioRecord LastRecord { get; private set; }

        /// <summary>
        /// Called by ParseRecord while holding locker, so LastRecord, the zenith trend and all
        /// RecordArrived handlers are updated and run under that lock.
        /// </summary>
        private void NotifyOfRecord(FenrivioRecord record)
        {
            LastRecord = record;
            DetermineZenithMovement(record);
            var ev = RecordArrived;
            if (ev != null){
                ev(record);
            }
        }

        public bool? ZenithRising
        {
            get { return zenithRising; }
            private set { zenithRising = value; }
        }

        /// <summary>
        /// Tracks whether the sun's zenith is growing by comparing the newest sample with a
        /// baseline held for at least ten seconds; a null sample clears the trend but keeps the
        /// baseline.
        /// </summary>
        private void DetermineZenithMovement(FenrivioRecord sample)
        {
            if (sample == null)
            {
                zenithRising = null;
                return;
            }
            var now = Environment.TickCount;
            // The first sample only becomes the baseline and produces no trend.
            if (lastTimeZenithCheck == null)
            {
                lastTimeZenithCheck = now;
                lastZenithCheck = sample.SunZenith;
                return;
            }

            // Samples within ten seconds of the baseline are ignored; for example, with the
            // baseline at tick 50000 a sample at tick 58000 is skipped and one at tick 61000 is
            // compared. Plain int subtraction keeps the difference right when TickCount wraps
            // round.
            if ((now - (int)lastTimeZenithCheck) < 10000)
                return;

            float? zenith = lastZenithCheck;
            if (zenith == null)
                return;

            // For example, baseline 40.0 and sample 42.5 give 2.5 and set the trend to rising. An
            // equal value returns without moving the baseline, so the next sample is still
            // compared against the older reading.
            var degrees = sample.SunZenith - zenith.Value;
            if (degrees > 0d)
                zenithRising = true;
            else if (degrees < 0d)
                zenithRising = false;
            else
                return;

            // The baseline and its time move only after a change in zenith was seen.
            lastZenithCheck = sample.SunZenith;
            lastTimeZenithCheck = now;
        }

        public event Action<string> SessionStarted;

        public event Action ParseError;

        public long ParseErrors
        {
            get { return parseErrors; }
        }

        /// <summary>
        /// Runs under locker from ParseRecord, and the ParseError handler runs inside that lock
        /// too.
        /// </summary>
        private void IncrParseErrors()
        {
            parseErrors++;
            var callback = ParseError;
            if (callback != null) callback();
        }

        public long EdCount
        {
            get { return edCount; }
        }

        public long LuCount
        {
            get { return luCount; }
        }

        public long LskyCount
        {
            get { return lskyCount; }
        }

        public string TcpLocation
        {
            get;
            set;
        }

        public bool IsSerialGateway
        {
            get;
            set;
        }

        /// <summary>
        /// Connects over TCP unless IsSerialGateway is set, in which case the socket is treated
        /// like a serial console and opened through DoOpenSerial. Throws at once on a wrong state
        /// or missing location; later problems reach failure on a pool thread.
        /// </summary>
        public void OpenTCP(Action success, Action<Exception> failure)
        {
            lock (locker)
            {
                // Only a fully Disconnected unit may connect; Connecting and Disconnecting both
                // throw.
                if (connectionState != FenrivioConnectionState.Disconnected)
                    throw new InvalidOperationException("A connection is not fully disconnected.");

                if (TcpLocation == null)
                    throw new InvalidOperationException("A TCP location has not been set.");

                logger.Log("OpeningTcp");
                if (IsSerialGateway)
                {
                    DoOpenSerial(success, failure);
                    return;
                }
                // A direct TCP session lands on a root shell, so its prompt is "/ #" rather than
                // the "~ $" seen after a serial login.
                prompt = "/ #";
                Open(
                    () => { return new TcpStream(TcpLocation); },
                    transport => {
                        
                        // Discards the greeting up to the first prompt, then turns terminal echo
                        // off so commands are not read back as replies; the next two reads consume
                        // the echo of the stty command itself and the prompt after it.
                        transport.ConsumeUntil(prompt, ShortReadTimeout);

                        transport.WriteLine("stty -echo");
                        transport.ReadLineExpectingResponse("stty -echo");     // Echo off
                        transport.ReadLineExpectingResponse(prompt);

                    },
                    success,
                    failure);
            }
        }

        public FenrivioMode Mode
        {
            get { return mode; }
            internal set
            {
                // modeFirst makes the very first assignment raise ModeChanged even when it equals
                // the enum's default value; after that only real changes notify.
                if (modeFirst || value != mode)
                {
                    modeFirst = false;
                    mode = value;
                    if (ModeChanged != null)
                        ModeChanged(value);
                }
            }
        }

        bool modeFirst = true;

        /// <summary>
        /// Shorthand that waits indefinitely for the busy slot with no log message.
        /// </summary>
        private bool SetBusy(string task, Action<Exception> failure)
        {
            return SetBusy(task, failure, string.Empty);
        }

        private bool SetBusy(string task, Action<Exception> failure, string messageFormat, params object[] args)
        {
            // Passes shouldWait true and timeout -1, which Monitor.Wait treats as waiting with no
            // time limit.
            return SetBusy(task, true, -1, failure, messageFormat, args);
        }

        /// <summary>
        /// Takes the single busy slot for task and returns true, or returns false when the unit is
        /// not Connected or Connecting, when shouldWait is false and another task holds the slot,
        /// or when the wait times out. Only the connection check reports through failure, or throws
        /// when failure is null.
        /// </summary>
        private bool SetBusy(string task, bool shouldWait, int timeout, Action<Exception> failure, string messageFormat, params object[] args)
        {
            lock (locker)
            {
                // Connecting is allowed so the handshake inside Open can use the same busy slot
                // before the connection is published.
                if (!(connectionState == FenrivioConnectionState.Connected ||
                    connectionState == FenrivioConnectionState.Connecting))
                {
                    var ex = new InvalidOperationException("A connection to the FENRIVIO has not been established (Operation " + task + ")");
                    if (failure == null)
                        throw ex;
                    else
                        failure(ex);
                    return false;
                }
                // The loop rechecks after each wake, because a pulse may come while another waiter
                // has already taken the slot.
                while (currentTask != null){
                    if (shouldWait){
                        // Monitor.Wait releases locker while asleep and takes it back before
                        // returning, so ClearBusy on another thread can get in and pulse.
                        if (!Monitor.Wait(locker, timeout)){
                            logger.LogError("WaitedTooLongFor" + currentTask, string.Empty);
                            return false;
                        }
                        continue;
                    }
                    logger.LogError("AlreadyBusyWith" + currentTask, String.Empty);
                    return false;
                }
                // The slot is taken under the same lock as the check, so two callers can never
                // both see it free.
                currentTask = task;
                logger.Log("BusyWith" + task, messageFormat, args);
                return true;
            }
        }

        /// <summary>
        /// Snapshot only; the slot can be taken again right after this returns, so callers needing
        /// certainty use SetBusy.
        /// </summary>
        private bool IsBusy
        {
            get
            {
                lock (locker)
                {
                    return currentTask != null;
                }
            }
        }

        private void ClearBusy()
        {
            ClearBusy(true, string.Empty);
        }

        private void ClearBusy(bool pulse)
        {
            ClearBusy(pulse, string.Empty);
        }

        private void ClearBusy(string noteFormat, params object[] args)
        {
            ClearBusy(true, noteFormat, args);
        }

        /// <summary>
        /// Frees the busy slot and, when notify is true, wakes one thread sleeping in SetBusy.
        /// Clearing an already-free slot only logs an error.
        /// </summary>
        private void ClearBusy(bool notify, string noteFormat, params object[] args)
        {
            lock (locker)
            {
                if (currentTask == null)
                {
                    logger.LogError("NotBusyWithAnything");
                }
                else
                {
                    logger.Log("FinishedWith" + currentTask, noteFormat, args);
                    currentTask = null;
                    // ClearBusy(false) skips the pulse, leaving waiters asleep. Callers use it
                    // when they are about to take the busy flag again themselves, such as
                    // StartFenrivioConsole right after, so no waiter slips in between.
                    if (notify)
                        Monitor.Pulse(locker);
                }
            }
        }

        /// <summary>
        /// Moves the state to Connecting, then runs the whole handshake on a pool thread: build the
        /// stream, wrap it in a transport, run the caller's login step, set up the console and
        /// config, publish the transport, then refresh status and firmware info before reporting
        /// success.
        /// </summary>
        private void Open(Func<Stream> getStream, Action<FenrivioTransport> establishSync, Action success, Action<Exception> failure)
        {
            lock (locker)
            {
                // The lock is reentrant, so this check is repeated safely when OpenTCP or
                // OpenSerial already hold locker.
                if (connectionState != FenrivioConnectionState.Disconnected)
                    throw new InvalidOperationException("A connection is not fully disconnected.");

                UpdateConnectionState(FenrivioConnectionState.Connecting);
                ThreadPooling.QueueUserWorkItem(
                    () =>
                    {
                        Stream stream = null;
                        FenrivioTransport transport = null;
                        try
                        {
                            // Any exception from here down to the status refresh goes to the
                            // catch, which tears the connection down through OpenFailure handling
                            // and then calls failure.
                            stream = getStream();

                            transport = new FenrivioTransport(stream);
                            transport.Logging += Transport_Logging;
                            // Until this transport is stored in this.transport below,
                            // Transport_ReadFailure ignores its failures, so a read problem during
                            // the handshake surfaces only as a thrown exception here.
                            transport.ReadFailure += ex => Transport_ReadFailure(transport, ex);

                            transport.SessionStarted += header => Transport_SessionStart(transport, header);
                            // Five seconds per read while the handshake runs.
                            transport.ReadTimeout = 5000;

                            establishSync(transport);
                           
                            // Enters the console once so gen-config can run there, then leaves it
                            // with "exit" and waits for the shell prompt, because reading the
                            // config file is a shell command.
                            StartFenrivioConsole(transport);
                            ExecuteRegenConfigIfMissing(transport);

                            transport.WriteLine("exit");

                            transport.ReadUntil(prompt);

                            // The state is still Connecting here, which SetBusy accepts, so these
                            // steps take the busy slot like any other operation.
                            DownloadConfigFile(transport);
                            StartFenrivioConsole(transport);

                            // The handshake read timeout is reset once the console is running
                            // again.
                            transport.ReadTimeout = 0;

                            // transport, stream and the Connected state are published together
                            // under locker, so VerifyTransport never sees a transport that is half
                            // set up.
                            lock (locker)
                            {
                                this.stream = stream;
                                this.transport = transport;
                                UpdateConnectionState(FenrivioConnectionState.Connected);
                            }

                            // Status is refreshed first and firmware info second; each step clears
                            // the busy slot before calling the next, so the second SetBusy finds
                            // it free.
                            BeginRefreshStatus(
                                () => BeginRefreshFirmwareInfo(
                                    () => {
                                        // Records are only parsed once the status and firmware
                                        // refresh have both succeeded, so SerialNumber and
                                        // FenrivioStatus are set before the first RecordArrived
                                        // fires.
                                        this.transport.RecordArrived += ParseRecord;
                                        success();
                                    },
                                    exc =>
                                    {
                                        OnFailure(exc, transport);
                                        failure(exc);
                                    }),
                                exc =>
                                {
                                    OnFailure(exc, transport);
                                    failure(exc);
                                });
                            
                        }
                        catch (Exception exc)
                        {
                            OnFailure(exc, transport);
                            failure(exc);
                        }
                    });
            }
        }

        /// <summary>
        /// Raises SessionStarted with the header text the transport passed along.
        /// </summary>
        private void Transport_SessionStart(FenrivioTransport transport, string header)
        {
            if (SessionStarted != null)
                SessionStarted(header);
        }

        /// <summary>
        /// Builds a text header from the serial number, a device timestamp, a fixed list of config
        /// variables and a column row. It queries the device through GetTimestamp, so it needs a
        /// live transport and waits for the busy slot.
        /// </summary>
        public string GetStandardHeader()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Contoso Instruments FENRIVIO");
            sb.AppendFormatLine("FENRIVIO Serial Number: {0}", SerialNumber);
            sb.AppendLine();
            // GetTimestamp runs on the caller's thread, exits and re-enters the console, and
            // throws if the transport is missing or closed.
            sb.AppendFormatLine("Session Start Time: {0}", GetTimestamp(VerifyTransport()));
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("FENRIVIO CONFIGURATION");
            sb.AppendLine();
            // Each value comes from the currently loaded FenrivioConfigFile, so the header
            // reflects the last download or the latest local edits before upload.
            sb.AppendFormatLine("WIFI_DEFAULT_ON = {0}", FenrivioConfigFile["WIFI_DEFAULT_ON"]);
            sb.AppendFormatLine("INTERNAL_LOG = {0}", FenrivioConfigFile["INTERNAL_LOG"]);
            sb.AppendFormatLine("AUTO_RELAZ = {0}", FenrivioConfigFile["AUTO_RELAZ"]);
            sb.AppendFormatLine("RELAZ = {0}", FenrivioConfigFile["RELAZ"]);
            sb.AppendFormatLine("BOOM_REL_LIMIT = {0}", FenrivioConfigFile["BOOM_REL_LIMIT"]);
            sb.AppendFormatLine("POSITION_ACCURACY = {0}", FenrivioConfigFile["POSITION_ACCURACY"]);
            sb.AppendFormatLine("MANUAL_POS = {0}", FenrivioConfigFile["MANUAL_POS"]);
            sb.AppendFormatLine("MOTOR_INCREMENTAL_STEP = {0}", FenrivioConfigFile["MOTOR_INCREMENTAL_STEP"]);
            sb.AppendFormatLine("AUTO_INT_TIME = {0}", FenrivioConfigFile["AUTO_INT_TIME"]);
            sb.AppendFormatLine("INT_TIME_LU = {0}", FenrivioConfigFile["INT_TIME_LU"]);
            sb.AppendFormatLine("INT_TIME_ED = {0}", FenrivioConfigFile["INT_TIME_ED"]);
            sb.AppendFormatLine("INT_TIME_LSKY = {0}", FenrivioConfigFile["INT_TIME_LSKY"]);
            sb.AppendFormatLine("LU_UB = {0}", FenrivioConfigFile["LU_UB"]);
            sb.AppendFormatLine("LU_LB = {0}", FenrivioConfigFile["LU_LB"]);
            sb.AppendFormatLine("ED_UB = {0}", FenrivioConfigFile["ED_UB"]);
            sb.AppendFormatLine("ED_LB = {0}", FenrivioConfigFile["ED_LB"]);
            sb.AppendFormatLine("LSKY_UB = {0}", FenrivioConfigFile["LSKY_UB"]);
            sb.AppendFormatLine("LSKY_LB = {0}", FenrivioConfigFile["LSKY_LB"]);
            sb.AppendFormatLine("FIXED_LOCATION_MODE = {0}", FenrivioConfigFile["FIXED_LOCATION_MODE"]);
            sb.AppendFormatLine("FIXED_LOCATION_LONGITUDE = {0}", FenrivioConfigFile["FIXED_LOCATION_LONGITUDE"]);
            sb.AppendFormatLine("FIXED_LOCATION_LATITUDE = {0}", FenrivioConfigFile["FIXED_LOCATION_LATITUDE"]);
            sb.AppendLine();
            // The column row ends with 256 spectrum columns, Spec[0] to Spec[255], followed by
            // Checksum.
            sb.AppendLine("Sample #, Date (dd/mm/yyyy), UTC Time (hh:mm:ss.ssss), GPS Fix, Lat, Lon, Sun Azimuth, Sun Zenith, Relative Solar Azimuth, Bearing, Pitch, Roll, Temperature, Compass Samples, FENRIVIO Azimuth, FENRIVIO Zenith, Gear Position, Battery State, Spectrometer, Integration Time (ms), Spec[0], Spec[1], Spec[2], Spec[3], Spec[4], Spec[5], Spec[6], Spec[7], Spec[8], Spec[9], Spec[10], Spec[11], Spec[12], Spec[13], Spec[14], Spec[15], Spec[16], Spec[17], Spec[18], Spec[19], Spec[20], Spec[21], Spec[22], Spec[23], Spec[24], Spec[25], Spec[26], Spec[27], Spec[28], Spec[29], Spec[30], Spec[31], Spec[32], Spec[33], Spec[34], Spec[35], Spec[36], Spec[37], Spec[38], Spec[39], Spec[40], Spec[41], Spec[42], Spec[43], Spec[44], Spec[45], Spec[46], Spec[47], Spec[48], Spec[49], Spec[50], Spec[51], Spec[52], Spec[53], Spec[54], Spec[55], Spec[56], Spec[57], Spec[58], Spec[59], Spec[60], Spec[61], Spec[62], Spec[63], Spec[64], Spec[65], Spec[66], Spec[67], Spec[68], Spec[69], Spec[70], Spec[71], Spec[72], Spec[73], Spec[74], Spec[75], Spec[76], Spec[77], Spec[78], Spec[79], Spec[80], Spec[81], Spec[82], Spec[83], Spec[84], Spec[85], Spec[86], Spec[87], Spec[88], Spec[89], Spec[90], Spec[91], Spec[92], Spec[93], Spec[94], Spec[95], Spec[96], Spec[97], Spec[98], Spec[99], Spec[100], Spec[101], Spec[102], Spec[103], Spec[104], Spec[105], Spec[106], Spec[107], Spec[108], Spec[109], Spec[110], Spec[111], Spec[112], Spec[113], Spec[114], Spec[115], Spec[116], Spec[117], Spec[118], Spec[119], Spec[120], Spec[121], Spec[122], Spec[123], Spec[124], Spec[125], Spec[126], Spec[127], Spec[128], Spec[129], Spec[130], Spec[131], Spec[132], Spec[133], Spec[134], Spec[135], Spec[136], Spec[137], Spec[138], Spec[139], Spec[140], Spec[141], Spec[142], Spec[143], Spec[144], Spec[145], Spec[146], Spec[147], Spec[148], Spec[149], Spec[150], Spec[151], Spec[152], Spec[153], Spec[154], Spec[155], Spec[156], Spec[157], Spec[158], Spec[159], Spec[160], Spec[161], Spec[162], Spec[163], Spec[164], Spec[165], Spec[166], Spec[167], Spec[168], Spec[169], Spec[170], Spec[171], Spec[172], Spec[173], Spec[174], Spec[175], Spec[176], Spec[177], Spec[178], Spec[179], Spec[180], Spec[181], Spec[182], Spec[183], Spec[184], Spec[185], Spec[186], Spec[187], Spec[188], Spec[189], Spec[190], Spec[191], Spec[192], Spec[193], Spec[194], Spec[195], Spec[196], Spec[197], Spec[198], Spec[199], Spec[200], Spec[201], Spec[202], Spec[203], Spec[204], Spec[205], Spec[206], Spec[207], Spec[208], Spec[209], Spec[210], Spec[211], Spec[212], Spec[213], Spec[214], Spec[215], Spec[216], Spec[217], Spec[218], Spec[219], Spec[220], Spec[221], Spec[222], Spec[223], Spec[224], Spec[225], Spec[226], Spec[227], Spec[228], Spec[229], Spec[230], Spec[231], Spec[232], Spec[233], Spec[234], Spec[235], Spec[236], Spec[237], Spec[238], Spec[239], Spec[240], Spec[241], Spec[242], Spec[243], Spec[244], Spec[245], Spec[246], Spec[247], Spec[248], Spec[249], Spec[250], Spec[251], Spec[252], Spec[253], Spec[254], Spec[255], Checksum");
            return sb.ToString();
        }

        /// <summary>
        /// Reacts to a read failure only on the transport that is currently published; an old or
        /// not yet published transport is ignored.
        /// </summary>
        private void Transport_ReadFailure(FenrivioTransport transport, Exception exc)
        {
            lock (locker)
            {
                if (transport != this.transport)
                    return;

                OnFailure(exc, transport);
            }
        }

        /// <summary>
        /// Marks the connection Disconnecting and disposes the transport on a pool thread;
        /// Disconnected is set afterwards whether disposal succeeded or not.
        /// </summary>
        private void OnFailure(Exception exc, FenrivioTransport transport)
        {
            lock (locker)
            {
                logger.Log("ConnectFailure", exc);
                // The state change comes first, so SetBusy rejects new operations while the
                // transport is being disposed.
                UpdateConnectionState(FenrivioConnectionState.Disconnecting);
                Begin(
                    () => { TryDispose(transport); },
                    () =>
                    {
                        lock (locker)
                        {
                            // If another path has already changed the state, this completion
                            // leaves it alone.
                            if (connectionState != FenrivioConnectionState.Disconnecting)
                                return;

                            UpdateConnectionState(FenrivioConnectionState.Disconnected);
                        }
                    });
            }
        }

        /// <summary>
        /// Reads the config file with cat and parses it into FenrivioConfigFile. It must run while
        /// the shell, not the console, is active, and it rethrows after freeing the busy slot.
        /// </summary>
        private void DownloadConfigFile(FenrivioTransport transport)
        {
            // With a null failure callback SetBusy throws when the unit is neither Connected nor
            // Connecting, so this aborts the caller instead of failing quietly.
            SetBusy("DownloadingConfigFile", null);
            try
            {
                transport.WriteLine("cat /usr/fenrivio/data/fenrivio.conf");

                var configContent = new StringBuilder();
                while (true)
                {
                    var line = transport.ReadLine();
                    // Output ends at the first line that equals the shell prompt, ignoring case.
                    if (line.Equals(prompt, StringComparison.OrdinalIgnoreCase))
                        break;

                    // Lines are rejoined with CRLF so FromReader gets the file back as a sequence
                    // of lines.
                    configContent.AppendFormat("{0}\r\n", line);
                }

                var reader = new StringReader(configContent.ToString());
                var file = FenrivioConfigFile.FromReader(reader);
                lock (locker)
                {
                    logger.Log("ConfigFileDownloadComplete", "Variables:{0}", file.VariableCount);
                    // Assigning the property raises FenrivioConfigFileChanged while locker is
                    // held.
                    FenrivioConfigFile = file;
                    ClearBusy();
                }
            }
            catch (Exception exc)
            {
                lock (locker)
                {
                    logger.LogError("ConfigFileDownloadFailure", exc);
                    ClearBusy();
                }
                throw;
            }
        }

        /// <summary>
        /// Launches the console with "fenrivio -c" and waits for either the connected banner or the
        /// already-running message, then for the "&gt;" prompt. Every shell-level operation ends by
        /// calling this.
        /// </summary>
        private void StartFenrivioConsole(FenrivioTransport transport)
        {
            SetBusy("StartingFenrivioConsole", null);

            try
            {
                transport.WriteLine("fenrivio -c");
                transport.ConsumeUntil(
                    "FENRIVIO Console - Connected to FENRIVIO",
                    "FENRIVIO Console is running already");
                // Consumes the console's first ">" so the next command's reply does not start with
                // a stale prompt.
                transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                lock (locker)
                {
                    logger.Log("FenrivioConsoleStarted");
                    ClearBusy();
                }
            }
            catch (Exception exc)
            {
                lock (locker)
                {
                    logger.LogError("FenrivioConsoleFailure", exc);
                    ClearBusy();
                }
                throw;
            }
        }

        /// <summary>
        /// Tells the console to reread its config. A timeout waiting for the "&gt;" prompt is
        /// swallowed, so a slow or silent reply still counts as done; other errors rethrow.
        /// </summary>
        private void ExecuteReloadConfig(FenrivioTransport transport)
        {
            SetBusy("ReloadingConfig", null);
            try
            {
                transport.WriteLine("reread");
                try
                {
                    transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                }
                catch (TimeoutException) { }
                lock (locker)
                {
                    ClearBusy();
                }
            }
            catch (Exception exc)
            {
                lock (locker)
                {
                    logger.LogError("ConfigReloadFailure", exc);
                    ClearBusy();
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the console's gen-config command during connection setup; like ExecuteReloadConfig
        /// it treats a missing "&gt;" within ShortReadTimeout as finished.
        /// </summary>
        private void ExecuteRegenConfigIfMissing(FenrivioTransport transport)
        {
            SetBusy("RegeneratingConfigIfMissing", null);
            try
            {
                transport.WriteLine("gen-config");
                try
                {
                    transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                }
                catch (TimeoutException) { }
                lock (locker)
                {
                    ClearBusy();
                }
            }
            catch (Exception exc)
            {
                lock (locker)
                {
                    logger.LogError("RegeneratingConfigFailure", exc);
                    ClearBusy();
                }
                throw;
            }
        }

        /// <summary>
        /// Writes the in-memory config to the device on a pool thread: exit the console, rebuild a
        /// temp file one echo line at a time, copy it over fenrivio.conf, delete the temp file,
        /// restart the console and tell it to reload.
        /// </summary>
        public void UploadConfigFile(Action success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                // A false result means failure was already called or the wait gave up, so nothing
                // else runs.
                if (!SetBusy("UploadConfigFile", failure)) return;
                try
                {
                    // VerifyTransport throws when the transport is gone, which lands in the catch
                    // and frees the busy slot.
                    var transport = VerifyTransport();
                    transport.Flush();
                    var tempFile = "/usr/fenrivio/data/fenrivio.conf.tmp";

                    transport.WriteLine("exit");
                    transport.ReadUntil(prompt);

                    // A one second pause and a flush drop leftover output from leaving the console
                    // before the temp file is started.
                    System.Threading.Thread.Sleep(1000);
                    transport.Flush();  // Eat that god damn 0 back in the response
                    transport.WriteLine("echo > " + tempFile);	// Initialise file

                    // Each line is escaped by EchoEncode so the shell echoes it back literally;
                    // for example "A=1" is sent as echo A\=1 >> followed by the temp path.
                    var fileLines = fenrivioConfigFile.GetLines();
                    foreach (var line in fileLines)
                    {
                        var command = string.Format("echo {0} >> " + tempFile, EchoEncode(line));
                        transport.WriteLine(command);
                        // One non-empty line is read back after each command, keeping writes and
                        // replies in step.
                        transport.ReadNonEmptyLine();
                    }

                    // move the fenrivio.conf as late as possible to ensure susequent processes do not try to analyse the fenrivio.conf while the temp version is still being created.
                    // this also ensure the temp file has all the new lines.
                    var confFile = "/usr/fenrivio/data/fenrivio.conf";
                    // The temp file is copied over fenrivio.conf only after every line is written, so
                    // readers of fenrivio.conf never see a half-written file.
                    transport.WriteLine("cp {0} {1}", tempFile, confFile);
                    transport.ReadNonEmptyLine();

                    transport.WriteLine("rm {0}", tempFile);
                    transport.ReadNonEmptyLine();

                    lock (locker)
                    {
                        logger.Log("ConfigFileUploadComplete");
                        // No pulse here, because StartFenrivioConsole and ExecuteReloadConfig take
                        // the busy flag straight after. A waiting task woken now could send
                        // commands while the shell is still outside the console.
                        ClearBusy(false);
                    }
                    StartFenrivioConsole(transport);
                    // The reload runs only after the console is back, since reread is a console
                    // command.
                    ExecuteReloadConfig(transport);
                    // Reassigning the same object only fires FenrivioConfigFileChanged, so listeners
                    // refresh after the device has reloaded the file.
                    FenrivioConfigFile = fenrivioConfigFile;
                    // success runs on the pool thread, after the device has reloaded the file.
                    success();
                }
                catch (Exception exc)
                {
                    lock (locker)
                    {
                        logger.Log("ConfigFileUploadFailure", exc);
                        ClearBusy();
                    }
                    failure(exc);
                }
            });
        }

        public string PortName { get; set; }

        /// <summary>
        /// The serial link always uses 115200 baud, no parity, 8 data bits and one stop bit; only
        /// PortName can be set.
        /// </summary>
        public int BaudRate
        {
            get { return 115200; }
        }

        public Parity Parity
        {
            get { return Parity.None; }
        }

        public int DataBits
        {
            get { return 8; }
        }

        public StopBits StopBits
        {
            get { return StopBits.One; }
        }

        /// <summary>
        /// Overload with empty callbacks, so connection failures after the state checks are not
        /// reported to the caller.
        /// </summary>
        public void OpenSerial()
        {
            OpenSerial(() => { }, _ => { });
        }

        public void OpenSerial(Action success, Action<Exception> failure)
        {
            lock (locker)
            {
                if (connectionState != FenrivioConnectionState.Disconnected)
                    throw new InvalidOperationException("A connection is not fully disconnected.");

                // A serial gateway needs no PortName because DoOpenSerial connects to TcpLocation
                // instead.
                if (!IsSerialGateway && string.IsNullOrEmpty(PortName))
                    throw new InvalidOperationException("A serial port has not been set.");

                logger.Log("OpeningSerial");

                DoOpenSerial(success, failure);
            }
        }

        /// <summary>
        /// Logs in over a serial console or a TCP gateway that behaves like one, then hands the
        /// login step to Open. Called with locker held by OpenSerial or OpenTCP.
        /// </summary>
        private void DoOpenSerial(Action success, Action<Exception> failure)
        {
            if (IsSerialGateway && string.IsNullOrEmpty(TcpLocation))
                throw new InvalidOperationException("A TCP location has not been set to use as a serial gateway.");

            // Set before the handshake so Open's later reads compare lines against the login shell
            // prompt.
            prompt = "~ $";
            Open(
                () => IsSerialGateway
                    ? (Stream)new TcpStream(TcpLocation)
                    : new SerialStream(PortName, BaudRate, Parity, DataBits, StopBits),
                transport => {
                    // Ctrl+C interrupts any running program, the pause and flush drop its output,
                    // and the empty line asks the terminal to print its current prompt.
                    transport.WriteLine("\x0003");  //cntrl + c (ETX char)
                    Thread.Sleep(1500);
                    transport.Flush();
                    transport.WriteLine();
                    string line;

                    try
                    {
                        // A timeout sends "exit" to leave any shell that was silent, then rethrows
                        // so Open reports the failure.
                        line = transport.ReadNonEmptyLine();
                    }
                    catch (TimeoutException)
                    {
                        transport.WriteLine("exit");
                        throw;
                    }

                    // Anything other than the login prompt is taken to mean a shell is already
                    // open; "exit" logs it out and the next line is checked once more.
                    if (!line.Equals("FENRIVIO login:"))
                    {
                        transport.WriteLine("exit");
                        line = transport.ReadNonEmptyLine();
                    }

                    // Logs in as "fenrivio", waits for the shell prompt, and turns off echo as
                    // OpenTCP does.
                    if (line.Equals("FENRIVIO login:")){
                        transport.WriteLine("fenrivio");
                        transport.ReadUntil("~ $");

                        transport.WriteLine("stty -echo");
                        transport.ReadLineExpectingResponse("stty -echo");     // Echo off
                        // Later reads compare lines to the prompt exactly. The shell stays in the
                        // home directory, so it keeps printing the prompt it gave at login.
                        prompt = "~ $";
                        transport.ReadLineExpectingResponse(prompt);
                    }
                    else
                        throw new IOException("Could not get to login prompt; 'exit' may be necessary.");
                },
                success,
                failure);
        }

        /// <summary>
        /// Closes only a Connected unit; other states return at once. The console and the shell are
        /// each left with "exit" on a pool thread before the transport and streams are disposed.
        /// </summary>
        public void CloseConnection()
        {
            lock (locker)
            {
                if (connectionState != FenrivioConnectionState.Connected)
                    return;

                logger.Log("ClosingConnection");
                UpdateConnectionState(FenrivioConnectionState.Disconnecting);
                // The transport is captured now, because this.transport is cleared by the
                // completion step.
                var transport = this.transport;
                Begin(
                    () =>
                    { 
                        // Each exit is preceded by a flush and followed by a wait of up to two
                        // seconds, first for the shell prompt and then for the login prompt.
                        transport.Flush();
                        transport.WriteLine("exit");
                        transport.ConsumeUntil(prompt, 2000);
                        transport.Flush();
                        transport.WriteLine("exit");
                        transport.ConsumeUntil("FENRIVIO login:", 2000);

                        TryDispose(transport, stream, serialStream);
                    },
                    () =>
                    {
                        // The completion runs even when the exits throw, because this Begin
                        // overload calls it on both paths, so the unit always ends Disconnected.
                        lock (locker)
                        {
                            this.transport = null;
                            stream = null;
                            serialStream = null;
                            UpdateConnectionState(FenrivioConnectionState.Disconnected);
                        }
                    });
            }
        }

        /// <summary>
        /// Sends "ver" and then "serial" on a pool thread and copies the named fields of both
        /// replies into Version, SoftwareBuildDate and SerialNumber.
        /// </summary>
        public void BeginRefreshFirmwareInfo(Action onComplete, Action<Exception> onFailure)
        {
            // The busy slot is taken on the caller's thread; in Open this runs inside
            // BeginRefreshStatus's completion while locker is held, which is fine because the lock
            // is reentrant.
            if (!SetBusy("RefreshingFirmwareInfo", onFailure)) return;
            ThreadPooling.QueueUserWorkItem(() =>
            {
                try
                {
                    var transport = VerifyTransport();
                    transport.Flush();
                    transport.WriteLine("ver");

                    while (true)
                    {
                        // Each reply ends at the ">" prompt or when no line arrives within
                        // ShortReadTimeout.
                        var line = transport.ReadLine(ShortReadTimeout);
                        if (line == FenrivioConsolePrompt || line == null)
                            break;

                        // Lines that are not "name: value" or have an unknown name are skipped.
                        TryParseFirmwareResponse(line);
                    }

                    transport.Flush();
                    transport.WriteLine("serial");

                    while (true)
                    {
                        var line = transport.ReadLine(ShortReadTimeout);
                        if (line == FenrivioConsolePrompt || line == null)
                            break;

                        TryParseFirmwareResponse(line);
                    }

                    // onComplete runs while holding locker, after the slot is freed, so it may
                    // start the next operation straight away.
                    lock (locker){
                        ClearBusy();
                        onComplete();
                    }
                }
                catch (Exception exc)
                {
                    lock (locker)
                    {
                        ClearBusy();
                        logger.LogError("RefreshStatusFailure", exc);
                        onFailure(exc);
                    }
                }
            });

        }

        /// <summary>
        /// Sets whichever of Version, SoftwareBuildDate or SerialNumber matches the field name,
        /// ignoring case; the change events fire under locker.
        /// </summary>
        private void TryParseFirmwareResponse(string line)
        {
            string name;
            string value;
            lock (locker)
            {
                if (TryParseResponse(line, out name, out value))
                {
                    if (Matches(name, "FENRIVIO Version"))
                        Version = value;
                    else if (Matches(name, "Software Build Date"))
                        SoftwareBuildDate = value;
                    else if (Matches(name, "FENRIVIO Serial Number"))
                        SerialNumber = value;
                }
            }
        }

        /// <summary>
        /// Sends "status" on a pool thread and, when the reply is complete, replaces FenrivioStatus
        /// and makes sure the periodic refresh is running.
        /// </summary>
        public void BeginRefreshStatus(Action onComplete, Action<Exception> onFailure){
            // Start, Stop and ResetPos call this right after ClearBusy, so it takes the slot again
            // before any other operation can.
            if (!SetBusy("RefreshingStatusInfo", onFailure)) return;
            ThreadPooling.QueueUserWorkItem(() => {
                try{
                    var transport = VerifyTransport();
                    transport.WriteLine("status");
                    var status = ReadStatus(transport);
                    lock (locker){
                        ClearBusy();
                        // An incomplete reply leaves the previous FenrivioStatus and never starts
                        // the timer, yet still calls onComplete.
                        if (status != null){
                            FenrivioStatus = status;
                            ScheduleStatusUpdate();
                        }
                        onComplete();
                    }
                }
                catch (Exception exc){
                    lock (locker){
                        logger.LogError("RefreshStatusFailure", exc);
                        ClearBusy();
                        onFailure(exc);
                    }
                }
            });
        }

        /// <summary>
        /// Creates the refresh timer once; later calls do nothing, so the period stays fixed at
        /// statusUpdatePeriod.
        /// </summary>
        private void ScheduleStatusUpdate()
        {
            if (statusUpdateTimer == null)
            {
                statusUpdateTimer = new Timer(o =>{
                    lock (locker){
                        // A tick is skipped while disconnected or busy, so periodic refreshes
                        // never queue up behind user operations.
                        if (ConnectionState != FenrivioConnectionState.Connected ||
                            IsBusy)
                            return;
                    }
                    // Runs outside locker; if another task took the slot after the check above,
                    // SetBusy waits for it.
                    BeginRefreshStatus(() => { }, _ => { });
                },null, statusUpdatePeriod, statusUpdatePeriod);
            }
        }

        /// <summary>
        /// Collects "name: value" lines into a new FenrivioStatus until the "&gt;" prompt or a read
        /// timeout. Field names missing from statusLookupMap are ignored, so new device fields do
        /// not break parsing.
        /// </summary>
        private FenrivioStatus ReadStatus(FenrivioTransport transport)
        {
            var result = new FenrivioStatus();
            while (true){
                var line = transport.ReadLine(ShortReadTimeout);
                if (line == FenrivioConsolePrompt || line == null){
                    // The status reply only counts as complete if "Wireless LAN Port" was seen.
                    // Otherwise null is returned and the previous FenrivioStatus is kept.
                    if (String.IsNullOrEmpty(result.WiFiPort)){
                        logger.LogError("IncompleteStatus");
                        return null;
                    }
                    return result;
                }
                string name;
                string value;
                // For example "Satellites in use: 7" gives name "Satellites in use" and value "7",
                // and the matching setter stores 7.
                if (TryParseResponse(line, out name, out value)){
                    Action<FenrivioStatus, string> injector;
                    if (statusLookupMap.TryGetValue(name, out injector))
                        injector(result, value);
                }
            }
        }

        /// <summary>
        /// Fills statusLookupMap with one setter per known field name. Text fields are copied as
        /// they are; numeric fields are parsed with the invariant culture so "21.5" reads the same
        /// on every machine.
        /// </summary>
        private static void InitStatusLookupMap()
        {
            // An unrecognised mode name leaves Mode at its default; parsing ignores case.
            statusLookupMap["Mode"] = (status, value) => TryParseEnum<FenrivioMode>(value, mode => status.Mode = mode);

            statusLookupMap["Power source"] = (status, value) => status.PowerSource = value;

            statusLookupMap["Charger"] = (status, value) => status.Charger = value;

            statusLookupMap["Battery state"] = (status, value) => status.BatteryState = value;

            // float.TryParse writes 0 when it fails, so an unreadable temperature, bearing, roll
            // or pitch is stored as 0 rather than skipped.
            statusLookupMap["Internal Temperature"] = (status, value) =>
            {
                float temp;
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out temp);
                status.InternalTemperature = temp;
            };

            statusLookupMap["Current Bearing"] = (status, value) =>
            {
                float bearing;
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out bearing);
                status.CurrentBearing = bearing;
            };

            statusLookupMap["Current Roll"] = (status, value) =>
            {
                float roll;
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out roll);
                status.CurrentRoll = roll;
            };

            statusLookupMap["Current Pitch"] = (status, value) =>
            {
                float pitch;
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out pitch);
                status.CurrentPitch = pitch;
            };

            statusLookupMap["GPS Fix"] = (status, value) => status.GpsFix = value;

            // int.TryParse here uses the current culture, and a failed parse stores 0.
            statusLookupMap["Satellites in view"] = (status, value) =>
            {
                int view;
                int.TryParse(value, out view);
                status.SatellitesInView = view;
            };

            statusLookupMap["Satellites in use"] = (status, value) =>
            {
                int use;
                int.TryParse(value, out use);
                status.SatellitesInUse = use;
            };

            // Unlike the other float fields, a failed parse leaves CurrentPosition unchanged, and
            // values with a trailing unit are accepted through TryParseFloat.
            statusLookupMap["Current Position"] = (status, value) => TryParseFloat(value, f => status.CurrentPosition = f);

            statusLookupMap["Memory Fill Level"] = (status, value) => status.MemoryFillLevel = value;

            // ReadStatus treats the status as complete only when this field has a non-empty value.
            statusLookupMap["Wireless LAN Port"] = (status, value) => status.WiFiPort = value;

            statusLookupMap["Session File Name"] = (status, value) => status.SessionFileName = value;
        }

        /// <summary>
        /// Calls success with the parsed value, or does nothing when neither the whole string nor
        /// its first token parses.
        /// </summary>
        private static void TryParseFloat(string str, Action<float> success)
        {
            float val;
            if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out val)){
                success(val);
                return;
            }

            // If the whole value fails to parse, the first space-separated token is tried, such as
            // "123.5 deg" giving 123.5. With no whitespace the split gives the same string back,
            // so it is not tried again.
            var parts = str.Split();
            if (parts.Length > 1)
                TryParseFloat(parts[0], success);
        }

        /// <summary>
        /// Calls success only when the text names a member of TEnum, ignoring case; otherwise
        /// nothing happens.
        /// </summary>
        private static void TryParseEnum<TEnum>(string str, Action<TEnum> success) where TEnum : struct
        {
            TEnum val;
            if (Enum.TryParse(str, true, out val))
                success(val);
        }

        public event Action<FenrivioMode> ModeChanged;

        FenrivioMode mode;

        /// <summary>
        /// Sends "start" on a pool thread, fails if any reply line mentions a warning, and on
        /// success refreshes the status before calling success.
        /// </summary>
        public void Start(Action success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                // Taking the slot inside the queued work means a caller thread never blocks while
                // another operation runs.
                if (!SetBusy("Start", failure)) return;
                try
                {
                    var transport = VerifyTransport();
                    transport.WriteLine("start");
                    while (true)
                    {
                        var line = transport.ReadLine(ShortReadTimeout);

                        if (line == null)
                            break;

                        // Any line containing "warning" before the prompt fails the start, even if
                        // the device went on to start. The reply is read up to its prompt first, so
                        // the next command does not take that prompt as its own reply.
                        if (line.Equals(FenrivioConsolePrompt))
                            break;

                        // The check ignores case, so "Warning" and "WARNING" also fail the start.
                        var isWarning = line.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (isWarning)
                        {
                            transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                            throw new UnexpectedResponseException("WARNING message:'" + line + "'");
                        }
                    }

                    // The slot is freed without holding locker here; ClearBusy takes the lock
                    // itself.
                    ClearBusy();
                    BeginRefreshStatus(
                        () => success(),
                        ex => failure(ex)
                    );
                }
                catch (Exception exc)
                {
                    logger.LogError("StartFailure", exc);
                    ClearBusy();
                    failure(exc);
                }

            });
        }

        /// <summary>
        /// Sends "stop", waits for the "&gt;" prompt, then refreshes the status so FenrivioStatus
        /// and Mode reflect the stopped unit before success runs.
        /// </summary>
        public void Stop(Action success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                if (!SetBusy("Stopping", failure)) return;
                try
                {
                    var transport = VerifyTransport();
                    transport.WriteLine("stop");
                    transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                    ClearBusy();
                    BeginRefreshStatus(
                        () => success(),
                        ex => failure(ex)
                    );
                }
                catch (Exception exc)
                {
                    logger.LogError("StopFailure", exc);
                    ClearBusy();
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// Handles each record line the transport raises once Open has subscribed it. Success bumps
        /// a channel counter and notifies listeners; failure bumps ParseErrors and logs the fields
        /// text.
        /// </summary>
        private void ParseRecord(string line)
        {
            string fields;
            FenrivioRecord record;

            if (FenrivioRecord.TryParseFenrivioRecord(line, out record, out fields))
            {
                lock (locker)
                {
                    // Spectrometer values other than Ed, LSky and Lu are still passed on but not
                    // counted.
                    switch (record.Spectrometer)
                    {
                        case FenrivioChannel.Ed:
                            ++edCount;
                            break;
                        case FenrivioChannel.LSky:
                            ++lskyCount;
                            break;
                        case FenrivioChannel.Lu:
                            ++luCount;
                            break;
                    }

                    NotifyOfRecord(record);
                }
            }
            else
            {
                lock (locker)
                {
                    IncrParseErrors();
                    logger.LogError("RecordParseFailure", "Fields include " + fields);
                }
            }
        }

        /// <summary>
        /// Exits the console, runs du over the *I.log files in the data directory, turns each "size
        /// path" line into a FenrivioFileInfo and re-enters the console before calling success.
        /// </summary>
        public void ListFiles(Action<IEnumerable<FenrivioFileInfo>> success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                if (!SetBusy("ListingFiles", failure)) return;
                try
                {
                    var transport = VerifyTransport();
                    transport.Flush();
                    transport.WriteLine("exit");
                    // Shell commands need the console exited first. Every such path must end with
                    // StartFenrivioConsole, or later console commands go to the shell.
                    transport.ConsumeUntil(prompt);

                    transport.WriteLine("du /usr/fenrivio/data/*I.log");

                    var files = new List<FenrivioFileInfo>();
                    var verboseResponse = new StringBuilder();
                    while (true)
                    {
                        var line = transport.ReadLine();
                        if (line.Equals(prompt, StringComparison.OrdinalIgnoreCase))
                            break;

                        // Tabs and spaces both separate fields; a line with a different number of
                        // fields, such as a path containing a space, is skipped.
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length != 2)
                            continue;

                        int size;
                        if (!int.TryParse(parts[0], out size))
                            continue;

                        // du here reports kilobytes, so a line "12 /usr/fenrivio/data/xI.log"
                        // gives Size 12288 bytes.
                        size *= 1024; //du -k (kilobytes)
                        var info = new FenrivioFileInfo {Filename = parts[1], Size = size};
                        files.Add(info);
                        verboseResponse.AppendFormat("{0}\r\n", line);
                    }

                    lock (locker)
                    {
                        ClearBusy();
                    }
                    // The slot is freed with a pulse just before StartFenrivioConsole takes it
                    // again, so a waiting task may run first while the shell is still active.
                    StartFenrivioConsole(transport);

                    success(files);
                }
                catch (Exception exc)
                {
                    lock (locker)
                    {
                        logger.Log("ConfigFileUploadFailure", exc);
                        ClearBusy();
                    }
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// Copies a device file to outPath by running cat over the shell and writing each line
        /// locally, with progress calls about every kilobyte of text.
        /// </summary>
        public void DownloadFile(string inPath, string outPath, Action success, Action<long> progress, Action<Exception> failure)
        {
            // Unlike most public operations, the busy flag is taken on the caller's thread before
            // queueing. A failed SetBusy has reported the failure and queues nothing.
            if (!SetBusy("DownloadingFile", failure, "In:'{0}', Out:'{1}'", inPath, outPath)) return;
            ThreadPooling.QueueUserWorkItem(() =>
            {
                try
                {
                    var transport = VerifyTransport();
                    transport.Flush();
                    transport.WriteLine("exit");
                    transport.ConsumeUntil(prompt);

                    // Turned off for the copy and restored in the finally block, whether the copy
                    // ends normally or throws.
                    transport.FilterOutRecords = false;
                    long n = 0;
                    try
                    {
                        transport.WriteLine("cat {0}", ShellQuote(inPath));

                        // File.Create truncates, so no tail of an older, longer file is left behind.
                        using (var fs = File.Create(outPath))
                        using (var sw = new StreamWriter(fs))
                        {
                            var lastProgress = 0L;
                            while (true)
                            {
                                // Any gap of more than two seconds between lines aborts the copy
                                // with a TimeoutException.
                                string line = transport.ReadLine(2000);
                                
                                if (line == null)
                                    throw new TimeoutException("Timed-out waiting for data to arrive.");

                                if (line.Equals(prompt, StringComparison.OrdinalIgnoreCase))
                                    break;

                                sw.WriteLine(line);
                                // Each line counts its length plus two for a line break; for
                                // example three 500-character lines give 502, 1004 and 1506, so
                                // progress(1506) fires on the third line and the counter restarts.
                                n += line.Length + 2;
                                lastProgress += line.Length + 2;
                                if (lastProgress > 1024)
                                {
                                    progress(n);
                                    lastProgress = 0;
                                }
                            }
                            sw.Flush();
                        }
                    }
                    finally
                    {
                        transport.FilterOutRecords = true;
                    }
                    lock (locker)
                    {
                        // No pulse, because StartFenrivioConsole takes the slot right after and
                        // must reach the console before another command is sent.
                        ClearBusy(false, "BytesWritten:{0}", n);
                    }
                    StartFenrivioConsole(transport);

                    success();
                }
                catch (Exception exc)
                {
                    lock (locker)
                    {
                        logger.LogError("FileDownloadFailure", exc);
                        ClearBusy();
                    }
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// Sends "resetPos", waits for the "&gt;" prompt, then refreshes the status before calling
        /// success.
        /// </summary>
        public void ResetPos(Action success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                if (!SetBusy("ResetPos", failure)) return;
                try
                {
                    var transport = VerifyTransport();
                    transport.WriteLine("resetPos");
                    transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                    ClearBusy();
                    BeginRefreshStatus(
                        () => success(),
                        ex => failure(ex)
                    );
                }
                catch (Exception exc)
                {
                    logger.Log("ResetPosFailure", exc);
                    ClearBusy();
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// Sends one move command and calls success as soon as the "&gt;" prompt returns, without
        /// refreshing the status.
        /// </summary>
        public void Move(Action success, Action<Exception> failure, FenrivioDirection direction)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                // The task name includes the direction, for example "MoveClockwise", so logs tell
                // the two moves apart.
                if (!SetBusy("Move" + direction, failure)) return;
                try
                {
                    var transport = VerifyTransport();
                    // Clockwise sends "cw" and every other direction sends "acw".
                    transport.WriteLine("move {0}", direction == FenrivioDirection.Clockwise ? "cw" : "acw");
                    transport.ConsumeUntil(FenrivioConsolePrompt, ShortReadTimeout);
                    ClearBusy();
                    success();
                }
                catch (Exception exc)
                {
                    logger.Log("MoveFailure", exc);
                    ClearBusy();
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// Runs synchronously on the caller's thread: exits the console, reads one UTC date line
        /// from the shell, then re-enters the console and returns that line.
        /// </summary>
        public string GetTimestamp(FenrivioTransport transport)
        {
            SetBusy("GettingTimestamp", null);
            try
            {
                transport.Flush();
                transport.WriteLine("exit");
                transport.ConsumeUntil(prompt);
                transport.WriteLine("date -u '+%a %b %d %H:%M:%S UTC'");
                var timestamp = transport.ReadNonEmptyLine();
                // No pulse here, since StartFenrivioConsole takes the slot straight after.
                ClearBusy(false);
                StartFenrivioConsole(transport);
                return timestamp;
            }
            catch (Exception exc)
            {
                ClearBusy();
                lock (locker)
                {
                    logger.Log("GettingTimestampFailure", exc);
                }
                throw;
            }
        }

        /// <summary>
        /// Removes one device file through the shell, then re-enters the console before calling
        /// success.
        /// </summary>
        public void DeleteFile(string filename, Action success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                try
                {
                    if (!SetBusy("DeletingFile", failure)) return;
                    var transport = VerifyTransport();
                    transport.Flush();
                    transport.WriteLine("exit");
                    transport.ConsumeUntil(prompt);

                    // ShellQuote wraps the name in single quotes, so spaces or shell characters in
                    // it are passed to rm literally.
                    transport.WriteLine("rm {0}", ShellQuote(filename));
                    transport.ReadNonEmptyLine();
                    ClearBusy(false);
                    StartFenrivioConsole(transport);
                    success();
                }
                catch (Exception exc)
                {
                    ClearBusy();
                    lock (locker)
                    {
                        logger.Log("DeleteFile", exc);
                    }
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// Changes AUTO_RELAZ in the loaded config, calls onApply at once so the caller can show
        /// the change, then uploads the file on a pool thread.
        /// </summary>
        public void SetAutoAzimuthTracking(bool value, Action onApply, Action onSuccess, Action<Exception> onFailure)
        {
            var file = Instance.FenrivioConfigFile;
            // The in-memory value changes even if the upload later fails, so FenrivioConfigFile no
            // longer matches the device until a new download.
            file.SetVariable("AUTO_RELAZ", value);
            onApply();
            Instance.UploadConfigFile(onSuccess, onFailure);
        }

        /// <summary>
        /// Writers added here get every record handled by HandleRecordForWriter from then on.
        /// </summary>
        public void AddWriter(FenrivioWriter writer)
        {
            lock (locker)
                writers.Add(writer);
        }

        /// <summary>
        /// The writer is disposed before it leaves the list, and both happen under locker, so no
        /// record reaches it after disposal.
        /// </summary>
        public void RemoveWriter(FenrivioWriter writer)
        {
            lock (locker)
            {
                writer.Dispose();
                writers.Remove(writer);
            }
        }

        /// <summary>
        /// Runs under locker, nested inside the lock ParseRecord already holds, and calls writers
        /// in the order they were added.
        /// </summary>
        private void HandleRecordForWriter(FenrivioRecord record)
        {
            lock (locker)
                writers.ForEach((w) => w.ProcessRecord(record));
        }

        /// <summary>
        /// Subscribers receive this class's log items and, through Transport_Logging, the
        /// transport's items as well.
        /// </summary>
        public event LogHandler Logging{
            add{ logger.Logging += value; }
            remove{ logger.Logging -= value; }
        }

        /// <summary>
        /// Tags each transport log item with "Transport" before passing it on, so the source can be
        /// told apart.
        /// </summary>
        private void Transport_Logging(LogItem li)
        {
            li.AddParent("Transport");
            logger.Log(li);
        }

        /// <summary>
        /// Keeps letters, digits, spaces and dots, and puts a backslash before every other
        /// character; for example "a=1;b" becomes a\=1\;b.
        /// </summary>
        private static string EchoEncode(string str)
        {
            var builder = new StringBuilder(str.Length);
            foreach (var c in str)
            {
                if (Char.IsLetterOrDigit(c) || c == ' ' || c == '.')
                    builder.Append(c);
                else
                {
                    builder.Append('\\');
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Single-quotes a value for the shell and turns each embedded quote into '\''; for example
        /// it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string ShellQuote(string str)
        {
            return "'" + (str ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Calls the handler on the current thread only when one is attached.
        /// </summary>
        private static void SafeNotify<T>(Action<T> action, T value)
        {
            if (action != null)
                action(value);
        }

        /// <summary>
        /// Splits at the first colon only; for example "Time: 12:30" gives name "Time" and value
        /// "12:30", and "Port:" gives an empty value. Returns false, with both outputs null, when
        /// there is no colon.
        /// </summary>
        private static bool TryParseResponse(string line, out string name, out string value)
        {
            var pos = line.IndexOf(':');
            if (pos < 0)
            {
                name = null;
                value = null;
                return false;
            }
            var n = line.Substring(0, pos);
            name = n.Trim();

            if (pos == line.Length - 1)
                value = string.Empty;
            else
                value = line.Substring(pos + 1).Trim();

            return true;
        }

        /// <summary>
        /// Stricter than TryParseResponse: the colon must be at index 2 or later and the text
        /// before it must equal expecting, ignoring case but not trimmed, or an
        /// UnexpectedResponseException is thrown. For example "Mode: Idle" with "Mode" returns
        /// "Idle".
        /// </summary>
        private static string ParseResponse(string expecting, string line)
        {
            var pos = line.IndexOf(':');
            if (pos < 2)
                    throw new UnexpectedResponseException("Missing colon");

            var name = line.Substring(0, pos);
            if (!name.Equals(expecting, StringComparison.OrdinalIgnoreCase))
                throw new UnexpectedResponseException("Got '" + name + "' but expecting '" + expecting + "'");

            string value;
            if (pos == line.Length - 1)
                value = string.Empty;
            else
                value = line.Substring(pos + 1).Trim();

            return value;
        }

        /// <summary>
        /// Case-insensitive ordinal comparison.
        /// </summary>
        private static bool Matches(string name, string value)
        {
            return name.Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs action on a pool thread, then success; an exception from either goes to failure.
        /// </summary>
        private static void Begin(Action action, Action success, Action<Exception> failure)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                try
                {
                    action();
                    success();
                }
                catch (Exception exc)
                {
                    failure(exc);
                }
            });
        }

        /// <summary>
        /// success runs whether action throws or not, and its exception is swallowed, so teardown
        /// paths always reach their completion step.
        /// </summary>
        private static void Begin(Action action, Action success)
        {
            ThreadPooling.QueueUserWorkItem(() =>
            {
                try
                {
                    action();
                    success();
                }
                catch (Exception)
                {
                    success();
                }
            });
        }

        /// <summary>
        /// Disposes each object in turn; a null or a throwing object does not stop the rest.
        /// </summary>
        private static void TryDispose(params IDisposable[] objs)
        {
            Array.ForEach(objs, TryDispose);
        }

        /// <summary>
        /// Any exception from Dispose is swallowed.
        /// </summary>
        private static void TryDispose(IDisposable obj)
        {
            if (obj != null)
            {
                try
                {
                    obj.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the current transport read under locker, throwing when none is published or it
        /// has been disposed; callers use the returned reference even if the connection changes
        /// afterwards.
        /// </summary>
        private FenrivioTransport VerifyTransport()
        {
            lock (locker)
            {
                var open = this.transport;
                if (open == null)
                    throw new InvalidOperationException("A FENRIVIO protocol is not established.");
                if (open.IsDisposed)
                    throw new InvalidOperationException("The FENRIVIO protocol has been brought down.");
                return open;
            }
        }
    }
}

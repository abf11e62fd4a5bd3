// Stands in for the FENRIVIO sensor head: its state, its config file, the commands of its
// console and the spectra records it streams while a scan runs. The data folder given to the
// stand-in plays the head's /usr/fenrivio/data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FenrivioDevice
{
    public class Head : IDisposable
    {
        public const string SerialNumber = "0001";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] Channels = { "Ed", "Lu", "LSky" };
        private const float Bearing = 90f, Pitch = 0.5f, Roll = -0.3f, Temperature = 21.5f, ViewZenith = 40f;

        /// <summary>The config variables, in the order of the session header, with their defaults.</summary>
        private static readonly string[,] Defaults =
        {
            { "WIFI_DEFAULT_ON", "True" }, { "INTERNAL_LOG", "True" }, { "AUTO_RELAZ", "False" }, { "RELAZ", "135" },
            { "BOOM_REL_LIMIT", "90" }, { "POSITION_ACCURACY", "1" }, { "MANUAL_POS", "180" }, { "MOTOR_INCREMENTAL_STEP", "10" },
            { "AUTO_INT_TIME", "False" }, { "INT_TIME_LU", "200" }, { "INT_TIME_ED", "100" }, { "INT_TIME_LSKY", "200" },
            { "LU_UB", "50000" }, { "LU_LB", "10000" }, { "ED_UB", "50000" }, { "ED_LB", "10000" },
            { "LSKY_UB", "50000" }, { "LSKY_LB", "10000" }, { "FIXED_LOCATION_MODE", "True" },
            { "FIXED_LOCATION_LONGITUDE", "-4.1500" }, { "FIXED_LOCATION_LATITUDE", "50.3500" }
        };

        private readonly object locker = new object();
        private readonly List<TerminalSession> consoles = new List<TerminalSession>();
        private readonly Dictionary<string, string> config = new Dictionary<string, string>();
        private readonly Timer timer;
        private bool running;
        private float gearPosition;
        private long sampleNumber;
        private int channel;
        private string sessionFileName;
        private StreamWriter sessionLog;

        public Head(string dataDir)
        {
            DataDir = dataDir;
            Reread();
            timer = new Timer(_ => EmitRecord(), null, 500, 500);
        }

        public string DataDir { get; private set; }

        private string ConfigPath { get { return Path.Combine(DataDir, "fenrivio.conf"); } }

        public void Attach(TerminalSession session) { lock (locker) consoles.Add(session); }

        public void Detach(TerminalSession session) { lock (locker) consoles.Remove(session); }

        /// <summary>Runs one console command and returns its output, each line ending CR LF.</summary>
        public string Execute(string command)
        {
            var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return string.Empty;
            lock (locker)
            {
                switch (words[0])
                {
                    case "gen-config":
                        if (!File.Exists(ConfigPath))
                        {
                            var sb = new StringBuilder("# FENRIVIO configuration\n");
                            for (int i = 0; i < Defaults.GetLength(0); i++)
                                sb.AppendFormat("{0} = {1}\n", Defaults[i, 0], Defaults[i, 1]);
                            File.WriteAllText(ConfigPath, sb.ToString());
                            Reread();
                        }
                        return string.Empty;
                    case "reread":
                        Reread();
                        return "Config reloaded\r\n";
                    case "ver":
                        return "FENRIVIO Version: 4.0\r\nSoftware Build Date: Dec 13 2026\r\n";
                    case "serial":
                        return "FENRIVIO Serial Number: " + SerialNumber + "\r\n";
                    case "status":
                        return Status();
                    case "start":
                        return StartSession();
                    case "stop":
                        StopSession();
                        return string.Empty;
                    case "resetPos":
                        gearPosition = 180f;
                        return string.Empty;
                    case "move":
                        if (words.Length > 1 && (words[1] == "cw" || words[1] == "acw"))
                        {
                            gearPosition += (words[1] == "cw" ? 1 : -1) * Number("MOTOR_INCREMENTAL_STEP");
                            return string.Empty;
                        }
                        return "usage: move cw|acw\r\n";
                    default:
                        return "Unknown command: " + words[0] + "\r\n";
                }
            }
        }

        private void Reread()
        {
            config.Clear();
            if (!File.Exists(ConfigPath))
                return;
            foreach (var line in File.ReadAllLines(ConfigPath))
            {
                int i = line.IndexOf('=');
                if (!line.StartsWith("#") && i > 0)
                    config[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }

        private bool Flag(string name)
        {
            string value;
            return config.TryGetValue(name, out value) && value.Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        private float Number(string name)
        {
            string value;
            float f;
            return config.TryGetValue(name, out value) && float.TryParse(value, NumberStyles.Float, Inv, out f) ? f : 0f;
        }

        private string Status()
        {
            long used = new DirectoryInfo(DataDir).GetFiles().Sum(f => f.Length);
            var sb = new StringBuilder("FENRIVIO Status:\r\n");
            sb.AppendFormat(Inv, "Mode: {0}\r\n", running ? "Running" : "Idle");
            sb.Append("Power source: Battery\r\nCharger: Not charging\r\nBattery state: Good\r\n");
            sb.AppendFormat(Inv, "Internal Temperature: {0:0.0}\r\nCurrent Bearing: {1:0.0}\r\n", Temperature, Bearing);
            sb.AppendFormat(Inv, "Current Roll: {0:0.0}\r\nCurrent Pitch: {1:0.0}\r\n", Roll, Pitch);
            sb.AppendFormat("GPS Fix: {0}\r\nSatellites in view: 0\r\nSatellites in use: 0\r\n", Flag("FIXED_LOCATION_MODE") ? "Fix" : "No Fix");
            sb.AppendFormat(Inv, "Current Position: {0:0.0}\r\n", gearPosition);
            sb.AppendFormat(Inv, "Memory Fill Level: {0} KiB\r\n", (used + 1023) / 1024);
            sb.AppendFormat("Wireless LAN Port: {0}\r\n", Flag("WIFI_DEFAULT_ON") ? "On" : "Off");
            sb.AppendFormat("Session File Name: {0}\r\n", sessionFileName ?? "None");
            return sb.ToString();
        }

        private string StartSession()
        {
            if (running)
                return "Warning: a session is running already\r\n";
            running = true;
            var header = new StringBuilder();
            header.AppendFormat("Session Start Time: {0}\n\n\nFENRIVIO CONFIGURATION\n\n", FormatDate(DateTime.UtcNow, "%a %b %d %H:%M:%S UTC"));
            for (int i = 0; i < Defaults.GetLength(0); i++)
            {
                string value;
                config.TryGetValue(Defaults[i, 0], out value);
                header.AppendFormat("{0} = {1}\n", Defaults[i, 0], value);
            }
            header.Append("\nSample #, Date (dd/mm/yyyy), UTC Time (hh:mm:ss.ssss), GPS Fix, Lat, Lon, Sun Azimuth, Sun Zenith, Relative Solar Azimuth, Bearing, Pitch, Roll, Temperature, Compass Samples, FENRIVIO Azimuth, FENRIVIO Zenith, Gear Position, Battery State, Spectrometer, Integration Time (ms)");
            for (int i = 0; i < 256; i++)
                header.AppendFormat(", Spec[{0}]", i);
            header.Append(", Checksum\n");

            if (Flag("INTERNAL_LOG"))
            {
                sessionFileName = string.Format("{0:yyyyMMdd_HHmmss}I.log", DateTime.UtcNow);
                sessionLog = new StreamWriter(Path.Combine(DataDir, sessionFileName)) { NewLine = "\n" };
                sessionLog.Write("Contoso Instruments FENRIVIO\nFENRIVIO Serial Number: {0}\n\n{1}", SerialNumber, header);
                sessionLog.Flush();
            }
            // The shell reply ends the header with an empty line; the I.log copy above has none.
            return header.Append("\n").ToString().Replace("\n", "\r\n");
        }

        private void StopSession()
        {
            running = false;
            if (sessionLog != null)
                sessionLog.Dispose();
            sessionLog = null;
            sessionFileName = null;
        }

        /// <summary>Every half second of a scan: the next channel's record, to the session file and each console.</summary>
        private void EmitRecord()
        {
            string record;
            TerminalSession[] targets;
            lock (locker)
            {
                if (!running)
                    return;
                record = MakeRecord(DateTime.UtcNow);
                if (sessionLog != null)
                {
                    sessionLog.WriteLine(record);
                    sessionLog.Flush();
                }
                targets = consoles.ToArray();
            }
            foreach (var session in targets)
                session.SendRecord(record);
        }

        private string MakeRecord(DateTime utc)
        {
            var name = Channels[channel];
            channel = (channel + 1) % Channels.Length;
            bool fix = Flag("FIXED_LOCATION_MODE");
            double lat = Number("FIXED_LOCATION_LATITUDE"), lon = Number("FIXED_LOCATION_LONGITUDE");
            double azimuth = double.NaN, zenith = double.NaN;
            if (fix)
                SunPosition(utc, lat, lon, out azimuth, out zenith);
            if (fix && Flag("AUTO_RELAZ"))
                gearPosition = (float)Wrap(azimuth - Number("RELAZ") - Bearing + 180, 0);
            double headAzimuth = Wrap(Bearing + gearPosition - 180, 0);
            int intTime = (int)Math.Round(Number("INT_TIME_" + name.ToUpperInvariant()));

            var sb = new StringBuilder();
            sb.AppendFormat(Inv, "{0},{1:dd/MM/yyyy},{1:HH:mm:ss.fff},{2},{3},{4},{5},{6},{7},", ++sampleNumber, utc, fix ? 'F' : 'V',
                fix ? lat.ToString("0.0000", Inv) : "NA", fix ? lon.ToString("0.0000", Inv) : "NA",
                Format(azimuth), Format(zenith), Format(Wrap(azimuth - headAzimuth, -180)));
            sb.AppendFormat(Inv, "{0:0.0},{1:0.0},{2:0.0},{3:0.0},10,{4:0.00},{5:0.0},{6:0.0},Good,{7},{8}",
                Bearing, Pitch, Roll, Temperature, headAzimuth, ViewZenith, gearPosition, name, intTime);

            // Counts: a dark level plus a spectrum that grows with the integration time and the sun's height.
            double light = double.IsNaN(zenith) ? 0 : Math.Max(0, Math.Cos(zenith * Math.PI / 180));
            double gain = name == "Ed" ? 3.0 : name == "Lu" ? 0.2 : 0.6;
            for (int i = 0; i < 256; i++)
            {
                double shape = Math.Exp(-Math.Pow((i - 128) / 60.0, 2));
                sb.Append(',').Append((int)Math.Min(65535, 200 + 100 * gain * intTime * light * shape));
            }
            sb.Append(',');
            int checksum = 0;
            foreach (char c in sb.ToString())
                checksum ^= c;
            return sb.Append(checksum.ToString("X2")).ToString();
        }

        private static string Format(double value)
        {
            return double.IsNaN(value) ? "NA" : value.ToString("0.00", Inv);
        }

        /// <summary>Wraps an angle into [low, low + 360).</summary>
        private static double Wrap(double degrees, double low)
        {
            return ((degrees - low) % 360 + 360) % 360 + low;
        }

        /// <summary>Sun azimuth (from north, clockwise) and zenith in degrees, by the NOAA approximation.</summary>
        private static void SunPosition(DateTime utc, double lat, double lon, out double azimuth, out double zenith)
        {
            const double Rad = Math.PI / 180;
            double hours = utc.TimeOfDay.TotalHours;
            double g = 2 * Math.PI / 365 * (utc.DayOfYear - 1 + (hours - 12) / 24);
            double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g) - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
            double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g)
                + 0.000907 * Math.Sin(2 * g) - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
            double hourAngle = ((hours * 60 + eqTime + 4 * lon) / 4 - 180) * Rad;
            double phi = lat * Rad;
            zenith = Math.Acos(Math.Sin(phi) * Math.Sin(decl) + Math.Cos(phi) * Math.Cos(decl) * Math.Cos(hourAngle)) / Rad;
            azimuth = Wrap(Math.Atan2(Math.Sin(hourAngle), Math.Cos(hourAngle) * Math.Sin(phi) - Math.Tan(decl) * Math.Cos(phi)) / Rad + 180, 0);
        }

        /// <summary>The date command's format: %a %b %d %H %M %S %Y %m and %%.</summary>
        public static string FormatDate(DateTime t, string format)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                if (format[i] != '%' || i + 1 == format.Length)
                {
                    sb.Append(format[i]);
                    continue;
                }
                char c = format[++i];
                // Only %a, %b, %d, %H, %M, %S, %Y and %m are expanded here, and any other letter
                // after % prints just that letter. POSIX date also expands others, such as %y, %j
                // and %e.
                string spec = c == 'a' ? "ddd" : c == 'b' ? "MMM" : c == 'd' ? "dd" : c == 'H' ? "HH" : c == 'M' ? "mm"
                    : c == 'S' ? "ss" : c == 'Y' ? "yyyy" : c == 'm' ? "MM" : null;
                sb.Append(spec == null ? c.ToString() : t.ToString(spec, Inv));
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            timer.Dispose();
            lock (locker)
                StopSession();
        }
    }
}

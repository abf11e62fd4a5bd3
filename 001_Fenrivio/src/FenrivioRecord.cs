using System;
using System.Text;
using Fenrivio.Util;

namespace Fenrivio
{
    /// <summary>
    /// Represents a parsed instance of a string in the FenrivioRS232Record format.
    /// </summary>
    public class FenrivioRecord
    {
        /// <summary>
        /// These uppercase digits must match the ToUpper applied to the received checksum, so the
        /// two strings can be compared directly.
        /// </summary>
        private static readonly char[] HEXDIGITS = new[] {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};

        private long sampleNumber;
        private DateTime utcTime;
        private char gpsFix;
        private string latitudeString;
        private string longitudeString;
        private Coordinates? coordinates;
        private float sunAzimuth;
        private float sunZenith;
        private float relativeSolarAzimuth;
        private float bearing;
        private float pitch;
        private float roll;
        private float temperature;
        private int compassSamples;
        private float fenrivioAzimuth;
        private float fenrivioZenith;
        private float gearPosition;
        private string batteryState;
        private FenrivioChannel spectrometer;
        private int integrationTime;
        private ushort[] specs;
        private string checksum;
        /// <summary>
        /// Set only when the checksum matches, so a null value marks a record that failed the
        /// check.
        /// </summary>
        private string strin;

        /// <summary>
        /// Gets or sets the sample number.
        /// </summary>
        /// <value>The sample number.</value>
        public long SampleNumber
        {
            get { return sampleNumber; }
            set { sampleNumber = value; }
        }

        /// <summary>
        /// Gets or sets the UTC time.
        /// </summary>
        /// <value>The UTC time.</value>
        public DateTime UTCTime
        {
            get { return utcTime; }
            set { utcTime = value; }
        }

        /// <summary>
        /// Gets or sets the GPS fix.
        /// </summary>
        /// <value>The GPS fix.</value>
        public char GPSFix
        {
            get { return gpsFix; }
            set { gpsFix = value; }
        }

        /// <summary>
        /// Gets a value indicating whether [has fix].
        /// </summary>
        /// <value><c>true</c> if [has fix]; otherwise, <c>false</c>.</value>
        public bool HasFix
        {
            get
            {
                // 'F' and 'A' count as a fix. Any other character, including the ' ' left after a
                // parse failure, counts as no fix.
                return GPSFix == 'F' || GPSFix == 'A';
            }
        }

        /// <summary>
        /// Gets or sets the latitude as a string in the format given in the record.
        /// </summary>
        /// <value>The latitude string.</value>
        public string LatitudeString
        {
            get { return latitudeString; }
            set { latitudeString = value; }
        }

        /// <summary>
        /// Gets or sets the longitude as a string in the format given in the record.
        /// </summary>
        /// <value>The longitude string.</value>
        public string LongitudeString
        {
            get { return longitudeString; }
            set { longitudeString = value; }
        }

        /// <summary>
        /// Gets or sets the coordinates, or null if not given.
        /// </summary>
        /// <value>The coordinates.</value>
        public Coordinates? Coordinates
        {
            get { return coordinates; }
            set { coordinates = value; }
        }

        /// <summary>
        /// Gets or sets the sun azimuth.
        /// </summary>
        /// <value>The sun azimuth.</value>
        public float SunAzimuth
        {
            get { return sunAzimuth; }
            set { sunAzimuth = value; }
        }

        /// <summary>
        /// Gets or sets the sun zenith.
        /// </summary>
        /// <value>The sun zenith.</value>
        public float SunZenith
        {
            get { return sunZenith; }
            set { sunZenith = value; }
        }

        /// <summary>
        /// Gets or sets the relative solar azimuth. This is the
        /// azimuth angle for the sun, but relative to the
        /// optical head orientation.
        /// </summary>
        /// <value>The relative solar azimuth.</value>
        public float RelativeSolarAzimuth
        {
            get { return relativeSolarAzimuth; }
            set { relativeSolarAzimuth = value; }
        }

        /// <summary>
        /// Gets or sets the bearing.
        /// </summary>
        /// <value>The bearing.</value>
        public float Bearing
        {
            get { return bearing; }
            set { bearing = value; }
        }

        /// <summary>
        /// Gets or sets the pitch of the optical head.
        /// </summary>
        /// <value>The pitch.</value>
        public float Pitch
        {
            get { return pitch; }
            set { pitch = value; }
        }

        /// <summary>
        /// Gets or sets the roll of the optical head.
        /// </summary>
        /// <value>The roll.</value>
        public float Roll
        {
            get { return roll; }
            set { roll = value; }
        }

        /// <summary>
        /// Gets or sets the temperature in degree Celsius.
        /// </summary>
        /// <value>The temperature.</value>
        public float Temperature
        {
            get { return temperature; }
            set { temperature = value; }
        }

        /// <summary>
        /// Gets or sets the compass samples.
        /// </summary>
        /// <value>The compass samples.</value>
        public int CompassSamples
        {
            get { return compassSamples; }
            set { compassSamples = value; }
        }

        /// <summary>
        /// Gets or sets the FENRIVIO azimuth.
        /// </summary>
        /// <value>The FENRIVIO azimuth.</value>
        public float FENRIVIOAzimuth
        {
            get { return fenrivioAzimuth; }
            set { fenrivioAzimuth = value; }
        }

        /// <summary>
        /// Gets or sets the FENRIVIO zenith.
        /// </summary>
        /// <value>The FENRIVIO zenith.</value>
        public float FENRIVIOZenith
        {
            get { return fenrivioZenith; }
            set { fenrivioZenith = value; }
        }

        /// <summary>
        /// Gets or sets the gear position.
        /// </summary>
        /// <value>The gear position.</value>
        public float GearPosition
        {
            get { return gearPosition; }
            set { gearPosition = value; }
        }

        /// <summary>
        /// Gets or sets the state of the battery.
        /// </summary>
        /// <value>The state of the battery.</value>
        public string BatteryState
        {
            get { return batteryState; }
            set { batteryState = value; }
        }

        /// <summary>
        /// Gets or sets the spectrometer for which these spectra are. If
        /// spec y is stored in the response, this holds the first three
        /// letters of the name.
        /// </summary>
        /// <value>The spectrometer.</value>
        public FenrivioChannel Spectrometer
        {
            get { return spectrometer; }
            set { spectrometer = value; }
        }

        /// <summary>
        /// Gets or sets the integration time.
        /// </summary>
        /// <value>The integration time.</value>
        public int IntegrationTime
        {
            get { return integrationTime; }
            set { integrationTime = value; }
        }

        /// <summary>
        /// Gets or sets the specs.
        /// </summary>
        /// <value>The specs.</value>
        public ushort[] Specs
        {
            get { return specs; }
            set { specs = value; }
        }

        /// <summary>
        /// Gets or sets the checksum.
        /// </summary>
        /// <value>The checksum.</value>
        public string Checksum
        {
            get { return checksum; }
            set { checksum = value; }
        }

        /// <summary>
        /// Gets or sets the string representing this FenrivioRecord.
        /// The request should ensure that there are no newline characters
        /// following this string, but the setter does not implement
        /// any such termination.
        /// </summary>
        /// <value>The responses.</value>
        public string String
        {
            get { return strin; }
            set { strin = value; }
        }

        /// <summary>
        /// Parses the given string into a FenrivioRecord.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="fenrivioRecord">The response.</param>
        /// <param name="parseErrorsStr">The parse errors if any.</param>
        /// <returns></returns>
        public static bool TryParseFenrivioRecord(string str, out FenrivioRecord fenrivioRecord, out string parseErrorsStr)
        {
            StringBuilder parseErrors = null;
            // Fields are read in order from one splitter. The order of the calls below must match
            // the field order in the record.
            StringSplitter splitter = new StringSplitter(str, ',');

            // A record is always returned, even on failure, with whatever fields parsed. Callers
            // must check the return value.
            fenrivioRecord = new FenrivioRecord();
            TryParse("SampleNumber", splitter, out fenrivioRecord.sampleNumber, ref parseErrors);
            string date;
            TryParse("Date", splitter, out date, ref parseErrors);
            string time;
            TryParse("Time", splitter, out time, ref parseErrors);
            // Date and time arrive as two fields and are joined with one space. If either is
            // missing, the text contains an empty part and fails to parse.
            TryParse("DateTimeUTC", string.Format("{0} {1}", date, time), out fenrivioRecord.utcTime, ref parseErrors);
            TryParse("GPSFix", splitter, out fenrivioRecord.gpsFix, ref parseErrors);
            float? latitude;
            string latStr;
            TryParse("Latitude", splitter, out latitude, out latStr, ref parseErrors);
            fenrivioRecord.latitudeString = latStr;
            float? longitude;
            string lonStr;
            TryParse("Longitude", splitter, out longitude, out lonStr, ref parseErrors);
            fenrivioRecord.longitudeString = lonStr;
            // float.MaxValue is excluded as well as null, so that value is never turned into
            // coordinates.
            if (latitude.HasValue && latitude.Value < float.MaxValue &&
                longitude.HasValue && longitude.Value < float.MaxValue)
                fenrivioRecord.coordinates = new Coordinates(latitude.Value, longitude.Value);
            TryParse("SunAzimuth", splitter, out fenrivioRecord.sunAzimuth, ref parseErrors);
            TryParse("SunZenith", splitter, out fenrivioRecord.sunZenith, ref parseErrors);
            TryParse("RelativeSolarAzimuth", splitter, out fenrivioRecord.relativeSolarAzimuth, ref parseErrors);
            TryParse("Bearing", splitter, out fenrivioRecord.bearing, ref parseErrors);
            TryParse("Pitch", splitter, out fenrivioRecord.pitch, ref parseErrors);
            TryParse("Roll", splitter, out fenrivioRecord.roll, ref parseErrors);
            TryParse("Temperature", splitter, out fenrivioRecord.temperature, ref parseErrors);
            TryParse("CompassSamples", splitter, out fenrivioRecord.compassSamples, ref parseErrors);
            TryParse("FENRIVIOAzimuth", splitter, out fenrivioRecord.fenrivioAzimuth, ref parseErrors);
            TryParse("FENRIVIOZenith", splitter, out fenrivioRecord.fenrivioZenith, ref parseErrors);
            TryParse("GearPosition", splitter, out fenrivioRecord.gearPosition, ref parseErrors);
            TryParse("BatteryState", splitter, out fenrivioRecord.batteryState, ref parseErrors);
            TryParse("Spectrometer", splitter, out fenrivioRecord.spectrometer, ref parseErrors);
            TryParse("IntegrationTime", splitter, out fenrivioRecord.integrationTime, ref parseErrors);
            // Exactly 256 values are read here. A shorter list stops the reading and the following
            // fields, so the checksum field is taken from the wrong position.
            TryParse("Specs", splitter, out fenrivioRecord.specs, ref parseErrors);
            string checksumStr;
            TryParse("ChecksumFormat", splitter, out checksumStr, ref parseErrors);
            // A missing checksum field leaves checksumStr null. The comparison below is then false
            // and the record is rejected.
            if (checksumStr != null)
            {
                if (checksumStr.Length != 2)
                    Append(ref parseErrors, "ChecksumFormat");
                // Force to upper case
                checksumStr = checksumStr.ToUpper();
            }

            // Calculate checksum
            int checksum = 0;
            // The XOR covers every character except the last two, which are taken to be the hex
            // checksum. For example, for "AB" followed by a checksum, 0x41 ^ 0x42 gives 0x03,
            // written "03".
            for (int i = 0; i < (str.Length - 2); i++)
            {
                // Convert.ToByte throws OverflowException for a char above 255, so non-Latin-1
                // input fails here instead of returning false.
                checksum = checksum ^ Convert.ToByte(str[i]);
            }

            // The checksum stays in the range 0 to 255, so it always maps to exactly two hex
            // digits. For example, 0x3C gives '3' then 'C'.
            char[] checksumChars = new[] {HEXDIGITS[checksum / 16], HEXDIGITS[checksum % 16]};
            string calculatedChecksum = new string(checksumChars);

            bool checksumValid = calculatedChecksum.Equals(checksumStr);

            if (!checksumValid)
                Append(ref parseErrors, "Checksum");

            parseErrorsStr = (parseErrors == null) ? null : parseErrors.ToString();

            // Only the checksum decides success. Field errors are reported in parseErrorsStr but
            // do not make the method return false.
            if (checksumValid)
            {
                fenrivioRecord.String = str;
                return true;
            }
            
            return false;
        }

        private static void TryParse(string parsing, StringSplitter splitter, out float f, ref StringBuilder parseErrors)
        {
            f = 0f;
            string str;
            if (!splitter.TryReadNext(out str))
                return; // Null means not given.
            if (str.Equals("NA", StringComparison.OrdinalIgnoreCase))
                return;
            if (!float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f))
                Append(ref parseErrors, parsing);
        }

        private static void TryParse(string parsing, StringSplitter splitter, out float? f, out string original, ref StringBuilder parseErrors)
        {
            f = null;
            original = null;
            string str;
            if (!splitter.TryReadNext(out str))
                return; // Null means not given.
            // The raw text is kept even when it does not parse, so LatitudeString and
            // LongitudeString show exactly what was received.
            original = str;
            if (str.Equals("NA", StringComparison.OrdinalIgnoreCase))
                return;
            float val;
            // A bad coordinate leaves f null, so no coordinates at zero are made from it.
            if (!float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                Append(ref parseErrors, parsing);
            else
                f = val;
        }

        private static void TryParse(string parsing, StringSplitter splitter, out string str, ref StringBuilder parseErrors)
        {
            if (!splitter.TryReadNext(out str))
                Append(ref parseErrors, parsing);
        }

        private static void TryParse(string parsing, StringSplitter splitter, out char c, ref StringBuilder parseErrors)
        {
            c = ' ';
            string val;
            // char.TryParse accepts only a single character, so an empty field or one longer than
            // one character is an error.
            if (!splitter.TryReadNext(out val) || !char.TryParse(val, out c))
                Append(ref parseErrors, parsing);
        }

        private static void TryParse(string parsing, StringSplitter splitter, out int i, ref StringBuilder parseErrors)
        {
            i = 0;
            string val;
            if (!splitter.TryReadNext(out val) || !int.TryParse(val, out i))
                Append(ref parseErrors, parsing);
        }

        private static void TryParse(string parsing, StringSplitter splitter, out long l, ref StringBuilder parseErrors)
        {
            l = 0;
            string val;
            if (!splitter.TryReadNext(out val) || !long.TryParse(val, out l))
                Append(ref parseErrors, parsing);
        }

        private static void TryParse(string parsing, StringSplitter splitter, out FenrivioChannel fenrivioChannel, ref StringBuilder parseErrors)
        {
            // Ed is the value left when parsing fails. Enum.TryParse also accepts numeric text,
            // such as "7", that names no channel.
            fenrivioChannel = FenrivioChannel.Ed;
            string val;
            if (!splitter.TryReadNext(out val) || !Enum.TryParse(val, ignoreCase: true, result: out fenrivioChannel))
                Append(ref parseErrors, parsing);
        }

        private static void TryParse(string parsing, string value, out DateTime timestamp, ref StringBuilder parseErrors)
        {
            timestamp = new DateTime();
            // The invariant culture reads '/' and ':' as themselves, whatever the machine's culture.
            // For example "31/12/2020 23:59:59.000".
            if (!DateTime.TryParseExact(value, "dd/MM/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal,
                                        out timestamp))
            {
                Append(ref parseErrors, parsing);
                return;
            }

            // Needed because AssumeUniversal seems to be broken.
            timestamp = timestamp.ToUniversalTime();
        }

        private static void TryParse(string parsing, StringSplitter splitter, out ushort[] specs, ref StringBuilder parseErrors)
        {
            // The array always has 256 entries. If parsing stops early, the remaining entries stay
            // 0 and only the first failing index is reported.
            specs = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                string str;
                ushort val;
                if (!splitter.TryReadNext(out str) || !ushort.TryParse(str, out val))
                {
                    Append(ref parseErrors, parsing + "_" + i);
                    return;
                }
                specs[i] = val;
            }
        }

        private static void Append(ref StringBuilder parseErrors, string parsing)
        {
            if (parseErrors == null)
                parseErrors = new StringBuilder(parsing);
            else
            {
                int len = parseErrors.Length;
                // Once the text passes 80 characters, further errors are replaced by a single
                // "...". Checking the last character stops "..." from being added twice.
                if (len > 80)
                {
                    if (parseErrors[len - 1] != '.')
                        parseErrors.Append("...");
                }
                else
                    parseErrors.AppendFormat(", {0}", parsing);
            }
        }
    }
}

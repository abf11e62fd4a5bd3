/*
 * Covers three pieces of parsing and locking code. FenrivioRecord is checked on field values,
 * checksum rejection, NA coordinates and a comma-decimal culture. OrderedLock is checked for
 * release after nested use. FenrivioConfigFile is checked for line order and splitting. Record
 * builds one LSky record line with integration time 200, spectrum values 0..255 and an XOR
 * checksum that a caller can replace.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fenrivio;
using Fenrivio.Util;
using Xunit;

namespace Fenrivio.Tests
{
    public class RuleTests
    {
        private static string Record(string lat, string lon, Func<string, string> checksum = null)
        {
            // Fields in order: sample number 42, date, time, fix flag, latitude, longitude, then
            // further readings. Temperature 21.5 is the thirteenth field, followed by channel
            // LSky, integration time 200 and 256 spectrum values.
            var body = "42,13/12/2026,10:11:12.345,F," + lat + "," + lon + ",180.00,40.00,10.00,90.0,0.5,-0.3,21.5,10,170.00,40.0,180.0,Good,LSky,200,"
                + string.Join(",", Enumerable.Range(0, 256)) + ",";
            int xor = 0;
            foreach (var c in body)
                xor ^= c;
            var sum = xor.ToString("X2");
            // A checksum function receives the correct sum and returns what is written instead.
            return body + (checksum == null ? sum : checksum(sum));
        }

        [Fact]
        public void RecordParsesFieldsAndIsRejectedOnAWrongChecksum()
        {
            FenrivioRecord record;
            string errors;
            Assert.True(FenrivioRecord.TryParseFenrivioRecord(Record("50.3500", "-4.1500"), out record, out errors));
            Assert.Null(errors);
            Assert.Equal(42, record.SampleNumber);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 11, 12, 345, DateTimeKind.Utc), record.UTCTime);
            Assert.Equal(FenrivioChannel.LSky, record.Spectrometer);
            Assert.Equal(200, record.IntegrationTime);
            Assert.Equal(255, record.Specs[255]);
            Assert.Equal(50.35f, record.Coordinates.Value.Latitude.TotalDegrees, 3);

            // The replacement maps "00" to "01" and anything else to "00", so it never equals the
            // correct sum.
            Assert.False(FenrivioRecord.TryParseFenrivioRecord(Record("50.3500", "-4.1500", s => s == "00" ? "01" : "00"), out record, out errors));
            // On rejection the record carries no String, and errors names the Checksum field.
            Assert.Null(record.String);
            Assert.Contains("Checksum", errors);
        }

        [Fact]
        public void RecordWithNaCoordinatesHasNoCoordinates()
        {
            FenrivioRecord record;
            string errors;
            // NA coordinates still parse; the record keeps the raw text but has no Coordinates
            // value.
            Assert.True(FenrivioRecord.TryParseFenrivioRecord(Record("NA", "NA"), out record, out errors));
            Assert.Null(record.Coordinates);
            Assert.Equal("NA", record.LatitudeString);
        }

        [Fact]
        public void RecordParsesAlikeUnderACommaDecimalCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE a culture-dependent parse would misread the dotted numbers and the
            // milliseconds.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                FenrivioRecord record;
                string errors;
                Assert.True(FenrivioRecord.TryParseFenrivioRecord(Record("50.3500", "-4.1500"), out record, out errors));
                Assert.Equal(new DateTime(2026, 12, 13, 10, 11, 12, 345, DateTimeKind.Utc), record.UTCTime);
                Assert.Equal(21.5f, record.Temperature);
                Assert.Equal(50.35f, record.Coordinates.Value.Latitude.TotalDegrees, 3);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void OrderedLockLetsTheNextThreadInAfterANestedLockIsExited()
        {
            var outer = new OrderedLock();
            var inner = new OrderedLock();
            // Enters outer then inner and exits them in reverse order; another thread must then
            // get outer within five seconds, or the wait fails.
            outer.Enter();
            inner.Enter();
            inner.Exit();
            outer.Exit();

            Assert.True(Task.Run(() => { outer.Enter(); outer.Exit(); }).Wait(5000));
        }

        [Fact]
        public void ConfigFileKeepsLinesInPlaceAndSplitsAtTheFirstEquals()
        {
            // Input: a comment, A=1, B = x=y, a blank line, "note" without an equals sign, and A =
            // 2. Only A and B count as variables.
            var file = FenrivioConfigFile.FromReader(new StringReader("# head config\nA=1\nB = x=y\n\nnote\nA = 2\n"));

            Assert.Equal(2, file.VariableCount);
            Assert.Equal("x=y", file["B"]);
            Assert.Null(file["C"]);
            // A repeated name keeps the first line's place with the last value.
            Assert.Equal(new[] { "# head config", "A = 2", "B = x=y", "", "note" }, file.GetLines());

            // A new name is appended at the end; an existing one is rewritten in place. Values are
            // written as True and 1.5.
            file.SetVariable("C", true);
            file.SetVariable("B", 1.5f);
            Assert.Equal(new[] { "# head config", "A = 2", "B = 1.5", "", "note", "C = True" }, file.GetLines());
        }
    }
}

/*
 * Tests the calibration-file reader and the step that applies a calibration to session logs. The
 * helpers build calibration text in memory: a header, one row per pixel, and a coefficient table.
 * Session builds log text with a configuration block, a column line and one checksummed record per
 * channel. The tests check the parsed fields and that cut rows or tables throw. They also check
 * that processing a log writes a .dtf with record ids and calibrated values under both the
 * invariant and a comma-decimal culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DALECproc;
using DALECproc.Model;
using Xunit;

namespace DALECproc.Tests
{
    public class CalibrationFileTests
    {
        private const string Header = "; FENRIVIO calibration\nFENRIVIO serial number: 0001\nEd spectrometer module: E-12\nLu spectrometer module: U-34\nLsky spectrometer module: S-56\n";

        private static string Pixels(int count)
        {
            // Each row has 13 fields: the pixel index, then three groups of four for Ed, Lu and
            // Lsky. Only the Ed wavelength varies with the pixel, so pixel 255 has Ed_lambda 300 +
            // 255 = 555, and every row has b0 = 3e-6 and DeltaT_Lsky = 3.5.
            return string.Concat(Enumerable.Range(0, count).Select(p => p + "," + (300 + p) + ",2e-6,1.5,0.1,301,3e-6,2.5,0.2,302,4e-6,3.5,0.3\n"));
        }

        private static string Table(int rows)
        {
            // Row d0 holds 1,1,1 and each later row 0.1,0.2,0.3 for Ed, Lu and Lsky. With nine
            // rows, the eight later rows are the k = 1..8 terms in the processing test's expected
            // formula.
            return string.Concat(Enumerable.Range(0, rows).Select(i => "d" + i + "," + (i == 0 ? "1,1,1" : "0.1,0.2,0.3") + "\n"));
        }

        private static CalibrationFile Load(string text)
        {
            // Encodes the text as ASCII and reads it through a StreamReader, so no file on disk is
            // needed.
            return CalibrationFile.LoadFrom(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text))));
        }

        private static string Session(params string[] channels)
        {
            var text = "Contoso Instruments FENRIVIO\r\nFENRIVIO Serial Number: 0001\r\n\r\nSession Start Time: Sun Dec 13 10:11:12 UTC 2026\r\n\r\n\r\n"
                + "FENRIVIO CONFIGURATION\r\n\r\nINT_TIME_ED = 100\r\n\r\nSample #, Date (dd/mm/yyyy), UTC Time (hh:mm:ss.ssss), GPS Fix, Spec[0], Checksum\r\n";
            foreach (var channel in channels)
            {
                // Dark pixels 100, 102 and 104 give dc = 102; every other pixel reads 110.
                var body = "7,13/12/2026,10:11:12.345,F,50.3500,-4.1500,180.00,40.00,10.00,90.0,0.5,-0.3,21.5,10,170.00,40.0,180.0,Good," + channel + ",200,"
                    + string.Join(",", Enumerable.Range(0, 256).Select(i => i < 3 ? 100 + 2 * i : 110)) + ",";
                // The checksum is the XOR of every character of the body, trailing comma included,
                // written as two uppercase hex digits.
                int xor = 0;
                foreach (var c in body)
                    xor ^= c;
                text += body + xor.ToString("X2") + "\r\n";
            }
            return text;
        }

        /// <summary>
        /// The calibration file is read, and the .dtf written, alike under a culture with a comma
        /// decimal separator.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("de-DE")]
        public void ProcessingWritesADtfPerLogWithRecordIdsAndCalibratedValues(string culture)
        {
            var current = CultureInfo.CurrentCulture;
            // An empty name gives the invariant culture; de-DE uses a comma decimal separator, so
            // culture-dependent parsing or formatting would change the output.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                var folder = Directory.CreateTempSubdirectory("dalecproc").FullName;
                var calPath = Path.Combine(folder, "head.cal");
                var logPath = Path.Combine(folder, "scan.log");
                File.WriteAllText(calPath, Header + Pixels(256) + Table(9));
                // Two sessions in one log: the first holds an Ed and an Lu record, the second an
                // LSky record.
                File.WriteAllText(logPath, Session("Ed", "Lu") + Session("LSky"));
                var completed = new List<string>();

                var cal = CalibrationFile.LoadFrom(calPath);
                // The error callback rethrows, so any processing failure fails the test; completed
                // collects each finished log path.
                FenrivioLogFile.ApplyCalibration(new[] { logPath }, folder, cal, e => throw e, m => { }, completed.Add);

                Assert.Equal(new[] { logPath }, completed);
                // Keeps only data rows, which have 222 fields, and drops the column line by its
                // "Record ID" first field.
                var rows = File.ReadAllLines(Path.Combine(folder, "scan.dtf")).Select(l => l.Split(',')).Where(r => r.Length == 222 && r[0] != "Record ID").ToArray();
                // Ids 1, 1, 2 match the two records of the first session and the one record of the
                // second.
                Assert.Equal(new[] { "1", "1", "2" }, rows.Select(r => r[0]));
                // Pixel 28: a0, b0 or c0 x (110 - 102) / (200 + DeltaT) / (1 + sum of coefficient k x 8^k).
                Func<double, double, double, string> expected = (a, deltaT, coefficient) =>
                    (a * 8 / (200 + deltaT) / (1 + Enumerable.Range(1, 8).Sum(k => coefficient * Math.Pow(8, k)))).ToString("0.0000000e00", CultureInfo.InvariantCulture);
                // Worked example for Ed: the sum of 8^k for k = 1..8 is 19173960, so the divisor
                // is 1 + 0.1 × 19173960 = 1917397 and the value is 2e-6 × 8 / 201.5 / 1917397.
                // Expected strings use the invariant format, so they carry dots whatever the
                // current culture.
                Assert.Equal(new[] { expected(2e-6, 1.5, 0.1), expected(3e-6, 2.5, 0.2), expected(4e-6, 3.5, 0.3) }, rows.Select(r => r[22]));
            }
            finally
            {
                CultureInfo.CurrentCulture = current;
            }
        }

        [Fact]
        public void LoadsHeaderFieldsPixelRowsAndTheCoefficientTable()
        {
            // An indented comment line between the pixel rows and the table must be skipped.
            var cal = Load(Header + Pixels(256) + "  ; indented comment\n" + Table(9));

            Assert.Equal("0001", cal.SerialNumber);
            Assert.Equal("E-12", cal.EdSpecModule);
            Assert.Equal("U-34", cal.LuSpecModule);
            Assert.Equal("S-56", cal.LskySpecModule);
            Assert.Equal(256, cal.Rows.Count);
            Assert.Equal(255, cal.Rows[255].Pixel);
            Assert.Equal(555, cal.Rows[255].Ed_lambda);
            Assert.Equal(3e-6, cal.Rows[0].b0);
            Assert.Equal(3.5, cal.Rows[0].DeltaT_Lsky);
            Assert.Equal(9, cal.CoefficientRows.Count);
            Assert.Equal(1, cal.CoefficientRows[0].Ed);
            Assert.Equal(0.3, cal.CoefficientRows[8].Lsky);
        }

        [Fact]
        public void ShortRowsAndCutTablesAreErrors()
        {
            // A pixel row with only four fields.
            Assert.Throws<ParseException>(() => Load(Header + "0,300,2e-6,1.5\n"));
            // Two pixel rows followed by a blank line and no table.
            Assert.Throws<ParseException>(() => Load(Header + Pixels(2) + "\n"));
            // A table cut to five rows throws FormatException, not ParseException.
            Assert.Throws<FormatException>(() => Load(Header + Pixels(2) + Table(5)));
            // Nine table rows, the last with only two values.
            Assert.Throws<ParseException>(() => Load(Header + Pixels(2) + Table(8) + "d8,0.1,0.2\n"));
        }
    }
}

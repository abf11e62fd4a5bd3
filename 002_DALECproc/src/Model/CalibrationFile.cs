/*
 * Reads a comma-separated calibration text file. Every line is trimmed, and lines that start with
 * ';' are skipped. Lines that begin with known header prefixes give the serial number and module
 * names, each taken from after a colon. A line starting with "d0" opens a nine-line coefficient
 * table. Every other line must be a 13-column row of values for one pixel, or the parse throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DALECproc.Model
{
    /// <summary>
    /// Holds one parsed calibration: the header strings, the pixel rows and the coefficient table.
    /// </summary>
    public class CalibrationFile
    {
        public string SerialNumber { get; set; }
        public string EdSpecModule { get; set; }
        public string LuSpecModule { get; set; }
        public string LskySpecModule { get; set; }

        /// <summary>
        /// Returns the internal list itself, not a copy. The list is null on an instance that
        /// LoadFrom did not create.
        /// </summary>
        public IList<CoefficientRow> CoefficientRows { get { return coefficientRows; } }
        public IList<Row> Rows { get { return rows; } }
        /// <summary>
        /// Set only by the path overload of LoadFrom. It stays null when parsing comes from a
        /// StreamReader.
        /// </summary>
        public string FilePath { get; set; }

        public static CalibrationFile LoadFrom(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
            {
                var sr = new StreamReader(fs);
                var cal = LoadFrom(sr);
                cal.FilePath = filePath;
                return cal;
            }
        }

        /// <summary>
        /// Reads lines in order until the end of the stream and branches on how each line starts.
        /// The "d0" check is case-sensitive, and the header checks ignore case. A blank line is not
        /// a comment, so it falls to the data-row branch, has zero columns and throws.
        /// </summary>
        public static CalibrationFile LoadFrom(StreamReader sr)
        {
            var rows = new List<Row>();
            var coefficientRows = new List<CoefficientRow>();
            // A header line that never appears leaves its value null.
            string serialNumber = null;
            string edSpecModule = null;
            string luSpecModule = null;
            string lskySpecModule = null;
            while (true)
            {
                var line = ReadLine(sr);
                if (line == null)
                    break;
                if (line.StartsWith("d0"))
                {
                    var coefficients = new List<string>();
                    coefficients.Add(line);
                    // Reads eight more lines after the "d0" line, making nine table lines. Comment
                    // lines in between are skipped by ReadLine and are not counted.
                    for (var i = 0; i < 8; ++i)
                    {
                        line = ReadLine(sr);
                        if (line == null)
                            throw new FormatException("Got to the end before a full coefficient table.");
                        coefficients.Add(line);
                    }
                    // A later "d0" table replaces an earlier one, so the last table in the file
                    // wins.
                    coefficientRows = ParseCoefficientTable(coefficients);
                }
                else if (line.StartsWith("FENRIVIO serial number", System.StringComparison.OrdinalIgnoreCase))
                    TryParse(line, 1, ColonDelimeter, out serialNumber);
                else if (line.StartsWith("Ed spectrometer module", System.StringComparison.OrdinalIgnoreCase))
                    TryParse(line, 1, ColonDelimeter, out edSpecModule);
                else if (line.StartsWith("Lu spectrometer module", System.StringComparison.OrdinalIgnoreCase))
                    TryParse(line, 1, ColonDelimeter, out luSpecModule);
                else if (line.StartsWith("Lsky spectrometer module", System.StringComparison.OrdinalIgnoreCase))
                    TryParse(line, 1, ColonDelimeter, out lskySpecModule);
                else
                {
                    // RemoveEmptyEntries merges repeated commas. "1,,2" gives two parts, so an
                    // empty field fails the count check and does not become a zero.
                    var parser = new Parser(line, Delimeter, System.StringSplitOptions.RemoveEmptyEntries);
                    if (parser.Count != ColumnCount)
                        throw new ParseException("The row does not contain " + ColumnCount + " columns.");

                    var row = new Row();
                    // The fields are read strictly in file column order. The values are read with
                    // the invariant culture, so a '.' is the decimal point on every machine.
                    row.Pixel = int.Parse(parser.GetNext());
                    row.Ed_lambda = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.a0 = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.DeltaT_Ed = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.RMSEEd = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.Lu_lambda = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.b0 = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.DeltaT_Lu = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.RMSELu = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.Lsky_lambda = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.c0 = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.DeltaT_Lsky = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    row.RMSELsky = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                    rows.Add(row);
                }
            }
            // The object initializer can set the private list fields because it runs inside the
            // class.
            return new CalibrationFile { 
                SerialNumber = serialNumber, 
                EdSpecModule = edSpecModule,
                LuSpecModule = luSpecModule,
                LskySpecModule = lskySpecModule,
                rows = rows,
                coefficientRows = coefficientRows
            };
        }

        /// <summary>
        /// Each table line must have four fields. The first field is a label and is thrown away,
        /// and the other three become Ed, Lu and Lsky, in that order.
        /// </summary>
        private static List<CoefficientRow> ParseCoefficientTable(List<string> coefficientLines)
        {
            var rows = new List<CoefficientRow>();
            foreach (var line in coefficientLines)
            {
                var parser = new Parser(line, Delimeter, System.StringSplitOptions.RemoveEmptyEntries);
                if (parser.Count != CoefficientColumnCount)
                    throw new ParseException("The coefficient table row does not contain " + CoefficientColumnCount + " columns.");

                var row = new CoefficientRow();
                parser.GetNext();
                row.Ed = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                row.Lu = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                row.Lsky = double.Parse(parser.GetNext(), CultureInfo.InvariantCulture);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Returns the next line that is not a comment, trimmed, or null at the end of the stream.
        /// "  ; note" is skipped, and "  d0,1,2,3" comes back as "d0,1,2,3", so the StartsWith
        /// checks see no leading spaces.
        /// </summary>
        private static string ReadLine(StreamReader sr)
        {
            while (true)
            {
                var line = sr.ReadLine();
                if (line == null)
                    return null;
                var cleaned = line.Trim();
                if (!cleaned.StartsWith(CommentToken))
                    return cleaned;
            }
        }
      
        /// <summary>
        /// Sets value to 0 when the part at pos is missing or does not parse. For "gain: 1.5",
        /// splitting on ':' gives " 1.5", which parses to 1.5.
        /// </summary>
        private static void TryParse(string line, int pos, char[] delimeters, out double value)
        {
            var parts = line.Split(delimeters, System.StringSplitOptions.RemoveEmptyEntries);
            value = 0;
            if (pos >= parts.Length) return;
            double.TryParse(parts[pos], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);            
        }

        /// <summary>
        /// Sets value to null when the part at pos is missing. For "FENRIVIO serial number: 42",
        /// splitting on ':' gives " 42", which trims to "42". A value containing ':' keeps only the
        /// text before that colon.
        /// </summary>
        private static void TryParse(string line, int pos, char[] delimeters, out string value)
        {
            var parts = line.Split(delimeters, System.StringSplitOptions.RemoveEmptyEntries);
            value = null;
            if (pos >= parts.Length) return;
            value = parts[pos].Trim();
        }

        private const int CoefficientColumnCount = 4;
        /// <summary>
        /// One pixel column plus four columns for each of the Ed, Lu and Lsky channels: 1 + 3 × 4 =
        /// 13.
        /// </summary>
        private const int ColumnCount = 13;
        private const string CommentToken = ";";
        private readonly static char[] Delimeter = new[] { ',' };
        private readonly static char[] ColonDelimeter = new[] { ':' };

        private List<CoefficientRow> coefficientRows;
        private List<Row> rows;
        
        /// <summary>
        /// One pixel's line. The properties follow the file's column order.
        /// </summary>
        public class Row
        {
            public int Pixel { get; set; }
            public double Ed_lambda { get; set; }
            public double a0 { get; set; }
            public double DeltaT_Ed { get; set; }
            public double RMSEEd { get; set; }
            public double Lu_lambda { get; set; }
            public double b0 { get; set; }
            public double DeltaT_Lu { get; set; }
            public double RMSELu { get; set; }
            public double Lsky_lambda { get; set; }
            public double c0 { get; set; }
            public double DeltaT_Lsky { get; set; }
            public double RMSELsky { get; set; }
        }

        public class CoefficientRow
        {
            public double Ed { get; set; }
            public double Lu { get; set; }
            public double Lsky { get; set; }
        }

        /// <summary>
        /// Moves forward through the split fields one by one. Callers compare Count with the number
        /// of reads they make first, so every GetNext stays in range.
        /// </summary>
        private class Parser
        {
            /// <summary>
            /// Starts at 0 and only ever increases, so each field is handed out once.
            /// </summary>
            int readPtr;
            string[] parts;
            public Parser(string line, char[] delimiter, System.StringSplitOptions stringSplitOptions)
            {
                this.parts = line.Split(delimiter, stringSplitOptions);
            }
            public int Count
            {
                get { return parts.Length; }
            }
            public string GetNext()
            {
                var s = parts[readPtr];
                ++readPtr;
                return s;
            }
        }

    }
}

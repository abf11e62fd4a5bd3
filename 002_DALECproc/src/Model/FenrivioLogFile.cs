/*
 * Converts FENRIVIO text logs into calibrated DTF text files, one output file per input, named
 * after the input and placed in the output folder. ApplyCalibration first writes a header block
 * through WriteMainHeader, then streams the input line by line. Column-header lines call
 * WriteSpectraHeader, instrument lines start a new numbered record, and short or non-numeric lines
 * are copied through. Long numeric lines are parsed into a FenrivioRecord, and pixels 28 to 227
 * are converted with the polynomial calibration for that row's spectrometer channel. A file that
 * fails is reported through the errors callback and the loop moves on to the next file; the
 * processed-row count and the progress timer carry across all files of one call.
 */
namespace DALECproc.Model {

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.IO;
    using Fenrivio;

    /// <summary>
    /// Handles reading info from a FENRIVIO Log File, and correcting to W/m2/nm
    /// </summary>
    public class FenrivioLogFile {

        /// <summary>
        /// The pixel to start reading spectra from
        /// </summary>
        const int SpecCountLower = 28;
        /// <summary>
        /// The highest pixel to read spectra from
        /// </summary>
        const int SpecCountUpper = 227;

        /// <summary>
        /// Reads the FENRIVIO sample log, corrects to W/m2/nm and writes to a DTF file
        /// </summary>
        /// <param name="inFilePaths">Input FENRIVIO text files</param>
        /// <param name="outputFolder">Output DTF files folder</param>
        /// <param name="calibrationFile">Radiometric calibration info</param>
        /// <param name="errors">Receives any error raised while processing a file</param>
        /// <param name="progressMessages">Receives progress messages</param>
        /// <param name="fileComplete">Receives the path of each completed file</param>
        public static void ApplyCalibration(IEnumerable<string> inFilePaths, string outputFolder, CalibrationFile calibrationFile,
            Action<Exception> errors, Action<string> progressMessages, Action<string> fileComplete) {

            // Start of the current progress interval, in milliseconds. It is shared by all files,
            // so progress messages stay about two seconds apart across file boundaries.
            int startTime = Environment.TickCount;
            // Running total of data rows across every file in this call. It is never reset per
            // file, so progress messages report the cumulative count.
            long processedCount = 0;

            // Each file is handled inside its own try, so a parse or IO failure ends only that
            // file; the partly written output stays on disk and fileComplete is not called for it.
            foreach (var fullPath in inFilePaths) {

                try {

                    // Build the output path from the input file name
                    var aquisitionCount = 0;
                    // For example, "C:\data\run1.txt" with output folder "D:\out" gives
                    // "D:\out\run1.dtf".
                    var outputPath = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(fullPath) + ".dtf");

                    using (var inputStream = File.OpenText(fullPath)) {
                        // FileMode.CreateNew throws if the .dtf already exists, so an earlier
                        // output is never overwritten; the exception reaches the errors callback
                        // and the file is skipped.
                        using (var outputFileStream = File.Open(outputPath, FileMode.CreateNew)) {
                            using (var outputStream = new StreamWriter(outputFileStream)) {

                                // The main header goes first and fails before any data line is
                                // read if the calibration table lacks pixel 28.
                                WriteMainHeader(outputStream, fullPath, calibrationFile);

                                // Starts at -1 so the first line read is counted as 0; the error
                                // messages report this zero-based count.
                                var lineNumber = -1;
                                var nonSpecBuff = new StringBuilder();
                                var specBuff = new StringBuilder();

                                // Reads until ReadLine returns null at end of file; an empty input
                                // still leaves a file that holds only the main header.
                                while (true) {
                                    var line = inputStream.ReadLine();
                                    if (line == null) break;

                                    lineNumber += 1;

                                    // Column header line
                                    if (line.StartsWith("Sample #, Date (dd/mm/yyyy)")) {
                                        // Written whenever a column-header line appears, so a log
                                        // with several such lines gets the spectra header once for
                                        // each.
                                        WriteSpectraHeader(outputStream);
                                    }
                                    else if (line.StartsWith("Contoso Instruments FENRIVIO")) {
                                        // Numbers records from 1 within this file. Every following
                                        // data row carries this number as its Record ID, or 0 if a
                                        // data row comes before any instrument line.
                                        aquisitionCount += 1;
                                        outputStream.WriteLine("[Record {0}]", aquisitionCount);
                                        outputStream.WriteLine(line);
                                    }
                                        // Metadata or blank lines
                                    else if (line.Length < 200 || !Char.IsDigit(line[0])) {
                                        // The length test runs first, so an empty line
                                        // short-circuits before line[0] is read and cannot raise
                                        // an index error.
                                        outputStream.WriteLine(line);
                                    }
                                        // Lines of actual data - start with a number and are longer
                                    else {

                                        // Counted before parsing, so a row that then fails to
                                        // parse is still included in the total.
                                        processedCount += 1;

                                        FenrivioRecord fenrivioRecord;
                                        string error;

                                        // Parse the record
                                        var success = FenrivioRecord.TryParseFenrivioRecord(line, out fenrivioRecord, out error);
                                        // A failed parse aborts the whole file rather than
                                        // skipping the row.
                                        if (!success) throw new ParseException("Could not parse FENRIVIO spectra row (line " + lineNumber + ")");
                                        // Guarantees indices 0 to 254 exist, which covers the dc
                                        // samples at 0 to 2 and the converted pixels up to 227.
                                        if (fenrivioRecord.Specs.Length < 255) throw new ParseException("FENRIVIO spectra row has less than 255 spec items (line " + lineNumber + ")");

                                        // Mean of the first three raw spec values, subtracted from
                                        // every converted pixel below. For example, 100, 102 and
                                        // 104 give dc = 102.
                                        var dc = (fenrivioRecord.Specs[0] + fenrivioRecord.Specs[1] + fenrivioRecord.Specs[2])/3.0d;
                                        Console.WriteLine("dc=" + dc);

                                        // Reset for each row; it becomes true if any raw value in
                                        // pixels 28 to 227 reaches 60000.
                                        var saturation = false;

                                        // Clears the reused buffer so values from the previous row
                                        // are not carried over.
                                        specBuff.Length = 0;

                                        // Convert each spec WITHOUT spectrometer index
                                        for (var task = SpecCountLower; task <= SpecCountUpper; task++) {

                                            // The loop runs over 200 pixels, 28 through 227,
                                            // matching the 200 Spec columns written by
                                            // WriteSpectraHeader.
                                            var specValue = fenrivioRecord.Specs[task];
                                            // Calibration rows are taken by list position, not by
                                            // their Pixel field, so row index task must belong to
                                            // pixel task.
                                            var calibrationRow = calibrationFile.Rows[task];

                                            double answer;
                                            switch (fenrivioRecord.Spectrometer) {

                                                case FenrivioChannel.Ed:

                                                    // Degree-8 polynomial in the dark-corrected value s
                                                    // - dc, with CoefficientRows[0..8] supplying the Ed
                                                    // coefficients in ascending power. CoefficientRows
                                                    // must hold at least nine rows.
                                                    var edDenominator = (calibrationFile.CoefficientRows[0].Ed
                                                        + calibrationFile.CoefficientRows[1].Ed*(specValue - dc)
                                                        + calibrationFile.CoefficientRows[2].Ed*Math.Pow(specValue - dc, 2)
                                                        + calibrationFile.CoefficientRows[3].Ed*Math.Pow(specValue - dc, 3)
                                                        + calibrationFile.CoefficientRows[4].Ed*Math.Pow(specValue - dc, 4)
                                                        + calibrationFile.CoefficientRows[5].Ed*Math.Pow(specValue - dc, 5)
                                                        + calibrationFile.CoefficientRows[6].Ed*Math.Pow(specValue - dc, 6)
                                                        + calibrationFile.CoefficientRows[7].Ed*Math.Pow(specValue - dc, 7)
                                                        + calibrationFile.CoefficientRows[8].Ed*Math.Pow(specValue - dc, 8));

                                                    // Result =
                                                    // a0*(s-dc)/(IntegrationTime+DeltaT_Ed)/polynomial.
                                                    // Example: s=1000, dc=100, a0=0.001,
                                                    // IntegrationTime=100, DeltaT_Ed=0, with only
                                                    // coefficient 0 set to 1, gives 0.001*900/100/1 =
                                                    // 0.009.
                                                    answer = calibrationRow.a0*(specValue - dc)/
                                                        (fenrivioRecord.IntegrationTime + calibrationRow.DeltaT_Ed)/
                                                        edDenominator;
                                                    break;

                                                case FenrivioChannel.LSky:

                                                    var lskyDenominator = (calibrationFile.CoefficientRows[0].Lsky
                                                        + calibrationFile.CoefficientRows[1].Lsky*(specValue - dc)
                                                        + calibrationFile.CoefficientRows[2].Lsky*Math.Pow(specValue - dc, 2)
                                                        + calibrationFile.CoefficientRows[3].Lsky*Math.Pow(specValue - dc, 3)
                                                        + calibrationFile.CoefficientRows[4].Lsky*Math.Pow(specValue - dc, 4)
                                                        + calibrationFile.CoefficientRows[5].Lsky*Math.Pow(specValue - dc, 5)
                                                        + calibrationFile.CoefficientRows[6].Lsky*Math.Pow(specValue - dc, 6)
                                                        + calibrationFile.CoefficientRows[7].Lsky*Math.Pow(specValue - dc, 7)
                                                        + calibrationFile.CoefficientRows[8].Lsky*Math.Pow(specValue - dc, 8));

                                                    // Same form as Ed, using c0, DeltaT_Lsky and the
                                                    // Lsky coefficients.
                                                    answer = calibrationRow.c0*(specValue - dc)/
                                                        (fenrivioRecord.IntegrationTime + calibrationRow.DeltaT_Lsky)/
                                                        lskyDenominator;
                                                    break;

                                                case FenrivioChannel.Lu:

                                                    var luDenominator = (calibrationFile.CoefficientRows[0].Lu
                                                        + calibrationFile.CoefficientRows[1].Lu*(specValue - dc)
                                                        + calibrationFile.CoefficientRows[2].Lu*Math.Pow(specValue - dc, 2)
                                                        + calibrationFile.CoefficientRows[3].Lu*Math.Pow(specValue - dc, 3)
                                                        + calibrationFile.CoefficientRows[4].Lu*Math.Pow(specValue - dc, 4)
                                                        + calibrationFile.CoefficientRows[5].Lu*Math.Pow(specValue - dc, 5)
                                                        + calibrationFile.CoefficientRows[6].Lu*Math.Pow(specValue - dc, 6)
                                                        + calibrationFile.CoefficientRows[7].Lu*Math.Pow(specValue - dc, 7)
                                                        + calibrationFile.CoefficientRows[8].Lu*Math.Pow(specValue - dc, 8));

                                                    // Same form as Ed, using b0, DeltaT_Lu and the Lu
                                                    // coefficients.
                                                    answer = calibrationRow.b0*(specValue - dc)/
                                                        (fenrivioRecord.IntegrationTime + calibrationRow.DeltaT_Lu)/
                                                        luDenominator;
                                                    break;

                                                default:
                                                    // Any other channel value aborts the file, because
                                                    // no calibration applies to it.
                                                    throw new ParseException("Unexpected Spectrometer " + fenrivioRecord.Spectrometer);
                                            }

                                            // Tests the raw count, not the calibrated result; one
                                            // saturated pixel flags the whole row.
                                            if (specValue >= 60000) {
                                                saturation = true;
                                            }

                                            specBuff.Append(",");
                                            // Each value gets a leading comma, which joins it onto
                                            // the end of the non-spectral columns. Scientific
                                            // notation with seven decimals, e.g. 0.009 becomes
                                            // "9.0000000e-03".
                                            specBuff.Append(answer.ToString("0.0000000e00", CultureInfo.InvariantCulture));
                                        }
                                        
                                        // Write the line
                                        nonSpecBuff.Length = 0;
                                        // The columns must stay in the same order as
                                        // WriteSpectraHeader. Numbers, dates and times are written
                                        // with the invariant culture, so a '.' is the decimal point
                                        // and the separators are the "/" and ":" of the header.
                                        nonSpecBuff.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3:dd/MM/yyyy},", aquisitionCount, (saturation ? "1" : "0"), fenrivioRecord.SampleNumber, fenrivioRecord.UTCTime);
                                        nonSpecBuff.AppendFormat(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff},{1},{2},{3},", fenrivioRecord.UTCTime, fenrivioRecord.GPSFix, fenrivioRecord.LatitudeString, fenrivioRecord.LongitudeString);
                                        nonSpecBuff.AppendFormat(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00},{3:0.00},", fenrivioRecord.SunAzimuth, fenrivioRecord.SunZenith, fenrivioRecord.RelativeSolarAzimuth, fenrivioRecord.Bearing);
                                        nonSpecBuff.AppendFormat(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00},{3},", fenrivioRecord.Pitch, fenrivioRecord.Roll, fenrivioRecord.Temperature, fenrivioRecord.CompassSamples);
                                        nonSpecBuff.AppendFormat(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00},", fenrivioRecord.FENRIVIOAzimuth, fenrivioRecord.FENRIVIOZenith, fenrivioRecord.GearPosition);
                                        nonSpecBuff.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2}", fenrivioRecord.BatteryState, fenrivioRecord.Spectrometer, fenrivioRecord.IntegrationTime);
                                        nonSpecBuff.Append(specBuff);

                                        outputStream.WriteLine(nonSpecBuff);

                                        // Message (limited to save performance)
                                        if (Environment.TickCount - startTime > 2000) {
                                            // Restarts the interval after each message, so at most
                                            // one message appears every two seconds however fast
                                            // rows are processed.
                                            startTime = Environment.TickCount;
                                            progressMessages("(Processed " + processedCount + " items.)");
                                        }

                                    }
                                }
                                // Flushes explicitly before the writer is disposed.
                                outputStream.Flush();
                            }
                        }
                    }
                    
                    // Reached only when the whole file was read and written without an exception.
                    fileComplete(fullPath);

                } catch (Exception ex) {
                    // The exception is handed to the caller and not rethrown, so the remaining
                    // files are still processed.
                    errors(ex);
                }
            }

        }

        /// <summary>
        /// Writes the spectra header
        /// </summary>
        /// <param name="writer">Output writer</param>
        static void WriteSpectraHeader(StreamWriter writer) {

            // Header fields are separated by ", " while data rows use "," alone; the column count
            // and order must match the fields ApplyCalibration appends.
            writer.Write("Record ID, Saturation Flag, Sample #, Date (dd/mm/yyyy), ");

            writer.Write("UTC Time (hh:mm:ss.sss), GPS Fix, Lat, Lon, ");
            writer.Write("Sun Azimuth, Sun Zenith, Relative Solar Azimuth, Bearing, ");
            writer.Write("Pitch, Roll, Temperature, Compass Samples, ");
            writer.Write("FENRIVIO Azimuth, FENRIVIO Zenith, Gear Position, ");
            writer.Write("Battery State, Spectrometer, Integration Time (ms)");

            // Labels use the pixel numbers 28 to 227, the same range the data loop converts.
            for (var x = SpecCountLower; x <= SpecCountUpper; x++) {
                writer.Write(", Spec[{0}]", x);
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Writes the main header of the DTF
        /// </summary>
        /// <param name="writer">Output writer</param>
        /// <param name="inputFilePath">Source FENRIVIO log file</param>
        /// <param name="calibrationFile">Radiometric calibration info</param>
        static void WriteMainHeader(StreamWriter writer, string inputFilePath, CalibrationFile calibrationFile) {
            
            // Fixed descriptive lines come first, followed by the wavelength table for the
            // converted pixel range.
            writer.WriteLine("[header]");
            writer.WriteLine("Calibrated FENRIVIO Transect File");
            writer.WriteLine("DALECproc v{0}", MainWindow.Version);
            writer.WriteLine("Device: FENRIVIO");
            writer.WriteLine("FENRIVIO serial number: {0}", calibrationFile.SerialNumber);
            writer.WriteLine("Ed spectrometer module: {0}", calibrationFile.EdSpecModule);
            writer.WriteLine("Lu spectrometer module: {0}", calibrationFile.LuSpecModule);
            writer.WriteLine("Lsky spectrometer module: {0}", calibrationFile.LskySpecModule);
            // No culture is passed here, so day and month names follow the writer's format
            // provider.
            writer.WriteLine("DTF File Creation Date:{0:ddd MMM d HH:mm:ss yyyy} UTC", DateTime.UtcNow);
            writer.WriteLine("Data Source: {0}", inputFilePath);
            writer.WriteLine("Calibration File: {0}", calibrationFile.FilePath);
            writer.WriteLine("Channel Ed units: W/m^2/nm");
            writer.WriteLine("Channel Lu units: W/m^2/sr/nm");
            writer.WriteLine("Channel Lsky units: W/m^2/sr/nm");
            
            writer.WriteLine("[Spectrometer Wavelengths (nm)]");
            writer.WriteLine("Pixel #,          Ed,          Lu,        Lsky");

            // Stays -1 if no row has Pixel 28, which triggers the exception below.
            var startIndex = -1;

            // Find first pixel
            for (var x = 0; x < calibrationFile.Rows.Count; x++) {
                // Searches by the Pixel field, unlike ApplyCalibration, which indexes rows by
                // position.
                if (calibrationFile.Rows[x].Pixel == SpecCountLower) {
                    startIndex = x;
                    break;
                }
            }

            // Thrown before any spectra are written, so ApplyCalibration stops this file at its
            // header.
            if (startIndex == -1) throw new ParseException("Could not find the relevant pixel: " + SpecCountLower);

            // Output relevant rows
            for (var x = startIndex; true; x++) {
                // Writes rows in list order from the first match, assuming pixels increase by one
                // up to 227.
                var pixel = calibrationFile.Rows[x].Pixel;
                // Right-aligns pixel in 7 characters and each wavelength in 14 with two decimals;
                // pixel 28 with an Ed of 350.127 gives "     28,        350.13,...".
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,7},{1,14:0.00},{2,14:0.00},{3,14:0.00}",
                   pixel, calibrationFile.Rows[x].Ed_lambda, calibrationFile.Rows[x].Lu_lambda, calibrationFile.Rows[x].Lsky_lambda));
                // Stops after writing the row for pixel 227, so that row is included.
                if (pixel == SpecCountUpper) break;
                // Guards against a table that never reaches pixel 227, stopping the loop after
                // index 257 has been written.
                if (x > 256) throw new ParseException("Too many pixels in table.");
            }
        }

        /// <summary>
        /// Formats a latitude coordinate
        /// </summary>
        /// <param name="value">Coordinates, if any</param>
        /// <returns>The latitude, or NaN</returns>
        static string FormatLatitude(Coordinates? value) {
            // Uses the current culture's number format; absent coordinates become the text "NaN".
            if (value.HasValue) return value.Value.Latitude.ToString();
            return "NaN";
        }

        /// <summary>
        /// Formats a longitude coordinate
        /// </summary>
        /// <param name="value">Coordinates, if any</param>
        /// <returns>The longitude, or NaN</returns>
        static string FormatLongitude(Coordinates? value) {
            // Uses the current culture's number format; absent coordinates become the text "NaN".
            if (value.HasValue) return value.Value.Longitude.ToString();
            return "NaN";
        }
    }
}

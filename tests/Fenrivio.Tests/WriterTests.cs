/*
 * Checks the record writers against a live scan. Each test gets a fresh connected Head, a
 * temporary folder and a RecordArrived handler that collects every record; Dispose removes the
 * handler, disposes the Head and deletes the folder. The file writer is checked in manual mode and
 * in timed auto mode, and the UDP writer is checked sending every record directly or, with an
 * interval, the newest record of each channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Fenrivio;
using Fenrivio.IO;
using Xunit;

namespace Fenrivio.Tests
{
    /// <summary>
    /// The writers as PCLoggingView sets them up, fed by FenrivioUnit from a scan on the stand-in.
    /// </summary>
    [Collection("FenrivioUnit")]
    public class WriterTests : IDisposable
    {
        private readonly Head head = new Head();
        private readonly string folder = Directory.CreateTempSubdirectory("fenrivio-pc").FullName;
        /// <summary>
        /// Written by the handler and read by the tests, so every access takes a lock on the list.
        /// </summary>
        private readonly List<FenrivioRecord> received = new List<FenrivioRecord>();

        public WriterTests()
        {
            head.ConnectTcp();
            Head.Unit.RecordArrived += OnRecord;
        }

        private void OnRecord(FenrivioRecord record)
        {
            lock (received) received.Add(record);
        }

        private FenrivioRecord[] Received
        {
            // Returns a copy made under the lock, so assertions work on a snapshot while records
            // keep arriving.
            get { lock (received) return received.ToArray(); }
        }

        private static string[] ReadLines(string path)
        {
            // FileShare.ReadWrite lets the test read a log the writer still holds open.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        private static string[] RecordLines(string path)
        {
            // Record lines are recognised as longer than 150 characters and starting with a digit;
            // header lines and the "Sample #" column line fail that test.
            return ReadLines(path).Where(l => l.Length > 150 && char.IsDigit(l[0])).ToArray();
        }

        [Fact]
        public void ManualFileWriterLogsTheSessionHeaderThenRecordsAsReceived()
        {
            var path = Path.Combine(folder, "manual.log");
            // In manual mode the writer's location and file are the same path.
            var writer = new FileWriter { Location = path, FileSpec = path };
            writer.Prepare();
            Head.Unit.AddWriter(writer);
            Head.Call((ok, fail) => Head.Unit.Start(ok, fail));
            Head.Until(() => RecordLines(path).Length >= 3);
            Head.Unit.RemoveWriter(writer);

            var lines = ReadLines(path);
            // The file opens with the instrument line, the serial number line and a blank line,
            // then the session start time.
            Assert.Equal(new[] { "Contoso Instruments FENRIVIO", "FENRIVIO Serial Number: 0001", "" }, lines.Take(3));
            Assert.StartsWith("Session Start Time: ", lines[3]);
            Assert.Contains("INT_TIME_ED = 100", lines);
            var columns = Array.IndexOf(lines, Assert.Single(lines, l => l.StartsWith("Sample #, Date (dd/mm/yyyy)")));
            Assert.EndsWith(", Checksum", lines[columns]);
            // The first non-empty line after the column line is the first record the unit
            // delivered.
            Assert.Equal(Received[0].String, lines.Skip(columns + 1).First(l => l != ""));
            // Every record line in the file is one the unit delivered.
            Assert.Subset(new HashSet<string>(Received.Select(r => r.String)), new HashSet<string>(RecordLines(path)));
        }

        [Fact]
        public void AutoFileWriterLogsOnlyInsideItsUtcWindowAndTurnsOnAzimuthTracking()
        {
            var now = DateTime.UtcNow.TimeOfDay.TotalHours;
            // hour(h) is the time of day h hours from now, modulo 24: at 23.5 h, hour(1) is 0.5 h;
            // at 0.5 h, hour(-1) is (0.5 − 1 + 24) % 24 = 23.5 h.
            Func<double, TimeSpan> hour = h => TimeSpan.FromHours((now + h + 24) % 24);
            var outside = Directory.CreateDirectory(Path.Combine(folder, "outside")).FullName;
            // One window spans an hour either side of now; the other starts two hours ahead, so
            // only the first should log.
            var inWindow = new FileWriter { Location = folder, PathSpec = folder, IsAutoMode = true, FileSuffix = "run", UTCStart = hour(-1), UTCStop = hour(1) };
            var outOfWindow = new FileWriter { Location = outside, PathSpec = outside, IsAutoMode = true, UTCStart = hour(2), UTCStop = hour(3) };
            string reason = null;
            inWindow.Activated += r => reason = r;
            foreach (var writer in new[] { inWindow, outOfWindow })
            {
                writer.Prepare();
                Head.Unit.AddWriter(writer);
            }

            Head.Call((ok, fail) => Head.Unit.Start(ok, fail));
            // Waits for activation, an opened file and at least two record lines in it.
            Head.Until(() => reason != null && inWindow.FileSpec != null && RecordLines(inWindow.FileSpec).Length >= 2);
            // An active auto writer turns on azimuth tracking, which shows up as AUTO_RELAZ = True
            // in the head's configuration.
            Head.Until(() => head.ConfigText.Contains("AUTO_RELAZ = True\n"));
            Head.Unit.RemoveWriter(inWindow);
            Head.Unit.RemoveWriter(outOfWindow);

            Assert.Equal("UTC", reason);
            Assert.Equal(folder, Path.GetDirectoryName(inWindow.FileSpec));
            var name = Path.GetFileName(inWindow.FileSpec);
            // The file name is a yyyyMMdd_HHmmss timestamp plus the suffix; the timestamp equals
            // the UTC time of a received record.
            Assert.Matches(@"^\d{8}_\d{6}_run\.log$", name);
            Assert.Contains(name.Substring(0, 15), Received.Select(r => r.UTCTime.ToString("yyyyMMdd_HHmmss")));
            var lines = ReadLines(inWindow.FileSpec);
            Assert.Equal("Contoso Instruments FENRIVIO", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("Sample #, Date (dd/mm/yyyy)"));
            // The writer outside its window creates no file.
            Assert.Empty(Directory.GetFiles(outside));
        }

        [Fact]
        public void UdpWriterSendsRecordsAndWithAnIntervalOnlyTheNewestOfEachChannel()
        {
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A ten-second receive timeout turns a missing datagram into a failure instead of
                // a hang.
                socket.Client.ReceiveTimeout = 10000;
                var location = "127.0.0.1:" + ((IPEndPoint)socket.Client.LocalEndPoint).Port;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Func<string> receive = () => Encoding.ASCII.GetString(socket.Receive(ref from));

                var direct = new UDPWriter { Location = location };
                direct.Prepare();
                Head.Unit.AddWriter(direct);
                Head.Call((ok, fail) => Head.Unit.Start(ok, fail));
                var datagram = receive();
                Head.Unit.RemoveWriter(direct);
                // Each datagram is one record's text, matching a received record's String.
                Assert.Contains(datagram, Received.Select(r => r.String));

                // Two records or more of each channel arrive before the first tick, after which
                // the scan is stopped: the tick sends the last one of each, Ed, Lu, then LSky.
                var pulsed = new UDPWriter { Location = location, Interval = TimeSpan.FromSeconds(8) };
                pulsed.Prepare();
                var after = Received.Length;
                Head.Unit.AddWriter(pulsed);
                // Waits until at least two new records have arrived for each of the three
                // channels.
                Head.Until(() => Received.Skip(after).GroupBy(r => r.Spectrometer).Count(g => g.Count() >= 2) == 3);
                Head.Call((ok, fail) => Head.Unit.Stop(ok, fail));
                while (socket.Available > 0)
                    receive(); // what the direct writer sent before it was removed
                // The three datagrams of the tick after the scan stopped.
                var ticked = new[] { receive(), receive(), receive() };
                Head.Unit.RemoveWriter(pulsed);

                // Grouping and ordering by channel gives Ed, Lu, LSky, and the last record of each
                // is what the tick must have sent.
                var last = Received.Skip(after).GroupBy(r => r.Spectrometer).OrderBy(g => g.Key).Select(g => g.Last().String);
                Assert.Equal(last, ticked);
            }
        }

        public void Dispose()
        {
            Head.Unit.RecordArrived -= OnRecord;
            head.Dispose();
            Directory.Delete(folder, true);
        }
    }
}

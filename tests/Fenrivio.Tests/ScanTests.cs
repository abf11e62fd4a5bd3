using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenrivio;
using Fenrivio.IO;
using Fenrivio.Util;
using Xunit;

namespace Fenrivio.Tests
{
    [Collection("FenrivioUnit")]
    public class ScanTests
    {
        [Fact]
        public void StartStreamsParsedRecordsUntilStop()
        {
            using (var head = new Head())
            {
                head.ConnectTcp();
                string header = null;
                Action<string> onSession = h => header = h;
                Head.Unit.SessionStarted += onSession;
                try
                {
                    // Counts are taken before Start, so the wait below needs new records on all
                    // three channels.
                    long ed = Head.Unit.EdCount, lu = Head.Unit.LuCount, lsky = Head.Unit.LskyCount;
                    Head.Call((ok, fail) => Head.Unit.Start(ok, fail));
                    Assert.Equal(FenrivioMode.Running, Head.Unit.Mode);

                    // SessionStarted hands over the session header line; the wait also requires it
                    // to have fired.
                    Head.Until(() => Head.Unit.EdCount > ed && Head.Unit.LuCount > lu && Head.Unit.LskyCount > lsky && header != null);
                    Assert.StartsWith("Session Start Time: ", header);
                    var record = Head.Unit.LastRecord;
                    Assert.Equal(256, record.Specs.Length);
                    // The integration time must match the configured INT_TIME_ value for the
                    // record's channel, for example INT_TIME_ED for Ed.
                    var configured = Head.Unit.FenrivioConfigFile["INT_TIME_" + record.Spectrometer.ToString().ToUpperInvariant()];
                    Assert.Equal(int.Parse(configured), record.IntegrationTime);
                    Assert.True(record.HasFix);
                    Assert.NotNull(record.Coordinates);

                    // A second Start while running is answered with an UnexpectedResponseException
                    // through the fail callback.
                    Assert.Throws<UnexpectedResponseException>(() => Head.Call((ok, fail) => Head.Unit.Start(ok, fail)));

                    Head.Call((ok, fail) => Head.Unit.Stop(ok, fail));
                    Assert.Equal(FenrivioMode.Idle, Head.Unit.Mode);
                }
                finally
                {
                    // The handler is removed in finally because the unit outlives this test.
                    Head.Unit.SessionStarted -= onSession;
                }
            }
        }

        [Fact]
        public void ConfigUploadReachesTheHeadAndAzimuthTrackingSetsAutoRelaz()
        {
            using (var head = new Head())
            {
                head.ConnectTcp();
                int changes = 0;
                Action<FenrivioConfigFile> onChange = f => changes++;
                Head.Unit.FenrivioConfigFileChanged += onChange;
                try
                {
                    // As ConfigWindow.Apply_Click: set the variables, then upload the file.
                    Head.Unit.FenrivioConfigFile.SetVariable("INT_TIME_ED", 250f);
                    // Variables set here exist only in the local copy until the upload below.
                    Head.Unit.FenrivioConfigFile.SetVariable("FIXED_LOCATION_LONGITUDE", -4.25f);
                    Head.Call((ok, fail) => Head.Unit.UploadConfigFile(ok, fail));
                    // The head's file holds "name = value" lines ended by a bare line feed; 250f
                    // is written as 250.
                    Assert.Contains("INT_TIME_ED = 250\n", head.ConfigText);
                    Assert.Contains("FIXED_LOCATION_LONGITUDE = -4.25\n", head.ConfigText);
                    Assert.Contains("# FENRIVIO configuration\n", head.ConfigText);
                    // The two SetVariable calls and one upload raise FenrivioConfigFileChanged
                    // exactly once in all.
                    Assert.Equal(1, changes);

                    // Turning on azimuth tracking rewrites the head's configuration with
                    // AUTO_RELAZ = True.
                    Head.Call((ok, fail) => Head.Unit.SetAutoAzimuthTracking(true, () => { }, ok, fail));
                    Assert.Contains("AUTO_RELAZ = True\n", head.ConfigText);
                }
                finally
                {
                    Head.Unit.FenrivioConfigFileChanged -= onChange;
                }
            }
        }

        [Fact]
        public void SessionLogIsListedDownloadedAndDeleted()
        {
            using (var head = new Head())
            {
                head.ConnectTcp();
                // Running until one Ed record arrives leaves one session log on the head.
                Head.Call((ok, fail) => Head.Unit.Start(ok, fail));
                var count = Head.Unit.EdCount;
                Head.Until(() => Head.Unit.EdCount > count);
                Head.Call((ok, fail) => Head.Unit.Stop(ok, fail));

                List<FenrivioFileInfo> files = null;
                // The list is copied before ok() completes the call, so files is set once Call
                // returns.
                Head.Call((ok, fail) => Head.Unit.ListFiles(list => { files = list.ToList(); ok(); }, fail));
                var file = Assert.Single(files);
                // Log names are eight digits, an underscore, six digits, then I.log, under
                // /usr/fenrivio/data.
                Assert.Matches(@"^/usr/fenrivio/data/\d{8}_\d{6}I\.log$", file.Filename);
                var onHead = Path.Combine(head.DataDir, Path.GetFileName(file.Filename));

                var local = Path.GetTempFileName();
                try
                {
                    // A longer file already there must not leave its tail in the download.
                    File.WriteAllText(local, new string('x', 100000));
                    Head.Call((ok, fail) => Head.Unit.DownloadFile(file.Filename, local, ok, n => { }, fail));
                    var lines = File.ReadAllLines(local);
                    Assert.Equal(File.ReadAllLines(onHead), lines);
                    Assert.Equal("Contoso Instruments FENRIVIO", lines[0]);
                    // The last downloaded line must be a whole record with a valid checksum.
                    Assert.True(FenrivioRecord.TryParseFenrivioRecord(lines.Last(), out _, out _));
                }
                finally
                {
                    File.Delete(local);
                }

                Head.Call((ok, fail) => Head.Unit.DeleteFile(file.Filename, ok, fail));
                Assert.False(File.Exists(onHead));
            }
        }

        [Fact]
        public void MoveTurnsByTheStepAndResetPosSets180()
        {
            using (var head = new Head())
            {
                head.ConnectTcp();
                // RefreshStatus fetches the head's status before the position is read.
                var start = Head.RefreshStatus().CurrentPosition;

                // MotorControlView's Back button: anticlockwise, minus the step.
                Head.Call((ok, fail) => Head.Unit.Move(ok, fail, FenrivioDirection.AntiClockwise));
                // The step is MOTOR_INCREMENTAL_STEP = 10: one anticlockwise move gives start −
                // 10, and two clockwise moves then give start + 10.
                Assert.Equal(start - 10, Head.RefreshStatus().CurrentPosition);
                Head.Call((ok, fail) => Head.Unit.Move(ok, fail, FenrivioDirection.Clockwise));
                Head.Call((ok, fail) => Head.Unit.Move(ok, fail, FenrivioDirection.Clockwise));
                Assert.Equal(start + 10, Head.RefreshStatus().CurrentPosition);

                Head.Call((ok, fail) => Head.Unit.ResetPos(ok, fail));
                // The status is read without a refresh, so ResetPos itself leaves 180 in the
                // unit's status.
                Assert.Equal(180f, Head.Unit.FenrivioStatus.CurrentPosition);
            }
        }
    }
}

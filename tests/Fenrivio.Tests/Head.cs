using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fenrivio;
using FenrivioDevice;
using Xunit;

namespace Fenrivio.Tests
{
    /// <summary>
    /// A sensor-head stand-in on 127.0.0.1 with its own data folder, and helpers that drive
    /// FenrivioUnit.Instance the way the viewer's views do. FenrivioUnit is a singleton, so every
    /// test that uses it is in one collection and ends disconnected.
    /// </summary>
    public sealed class Head : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        public readonly string DataDir = Directory.CreateTempSubdirectory("fenrivio-head").FullName;
        public readonly HeadServer Server;

        public Head()
        {
            Server = new HeadServer(DataDir);
            Server.Start("127.0.0.1:0", "127.0.0.1:0");
        }

        public static FenrivioUnit Unit { get { return FenrivioUnit.Instance; } }

        public string Shell { get { return "127.0.0.1:" + Server.ShellEndPoint.Port; } }
        public string Console { get { return "127.0.0.1:" + Server.ConsoleEndPoint.Port; } }

        public string ConfigText { get { return File.ReadAllText(Path.Combine(DataDir, "fenrivio.conf")); } }

        /// <summary>Connects to the shell port as OperationView does in TCP mode.</summary>
        public void ConnectTcp()
        {
            Unit.TcpLocation = Shell;
            Unit.IsSerialGateway = false;
            Call((ok, fail) => Unit.OpenTCP(ok, fail));
        }

        /// <summary>Runs one of the unit's callback operations and waits for its outcome.</summary>
        public static void Call(Action<Action, Action<Exception>> operation)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            operation(() => done.TrySetResult(true), exc => done.TrySetException(exc));
            Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(Wait), "timed out");
            done.Task.GetAwaiter().GetResult();
        }

        public static void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow + Wait;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        public static FenrivioStatus RefreshStatus()
        {
            Call((ok, fail) => Unit.BeginRefreshStatus(ok, fail));
            return Unit.FenrivioStatus;
        }

        public void Dispose()
        {
            if (Unit.ConnectionState == FenrivioConnectionState.Connected)
            {
                if (Unit.Mode == FenrivioMode.Running)
                    Call((ok, fail) => Unit.Stop(ok, fail));
                Unit.CloseConnection();
            }
            Until(() => Unit.ConnectionState == FenrivioConnectionState.Disconnected);
            Server.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("FenrivioUnit", DisableParallelization = true)]
    public class UnitCollection
    {
    }
}

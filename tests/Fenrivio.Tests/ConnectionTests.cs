using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenrivio;
using Fenrivio.IO;
using Xunit;

namespace Fenrivio.Tests
{
    /// <summary>
    /// Shares the non-parallel collection with every other test that drives the singleton unit.
    /// </summary>
    [Collection("FenrivioUnit")]
    public class ConnectionTests
    {
        [Fact]
        public void TcpConnectDownloadsConfigStatusAndFirmwareThenCloses()
        {
            using (var head = new Head())
            {
                head.ConnectTcp();

                Assert.Equal(FenrivioConnectionState.Connected, Head.Unit.ConnectionState);
                Assert.Equal(21, Head.Unit.FenrivioConfigFile.VariableCount);
                Assert.Equal("10", Head.Unit.FenrivioConfigFile["MOTOR_INCREMENTAL_STEP"]);
                Assert.Equal(FenrivioMode.Idle, Head.Unit.FenrivioStatus.Mode);
                Assert.Equal("On", Head.Unit.FenrivioStatus.WiFiPort);
                Assert.Equal("4.0", Head.Unit.Version);
                Assert.Equal("0001", Head.Unit.SerialNumber);

                Head.Unit.CloseConnection();
                // The state is polled until Disconnected rather than checked right after
                // CloseConnection.
                Head.Until(() => Head.Unit.ConnectionState == FenrivioConnectionState.Disconnected);
            }
        }

        [Fact]
        public void FailedConnectReportsFailureAndEndsDisconnected()
        {
            int port;
            // The Head is disposed at once, so nothing listens on its shell port any more and a
            // connect there must fail.
            using (var head = new Head())
                port = head.Server.ShellEndPoint.Port;
            Head.Unit.TcpLocation = "127.0.0.1:" + port;
            Head.Unit.IsSerialGateway = false;

            // The socket error reaches the fail callback, and Head.Call rethrows it; ThrowsAny
            // also accepts subclasses of SocketException.
            Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => Head.Call((ok, fail) => Head.Unit.OpenTCP(ok, fail)));
            Head.Until(() => Head.Unit.ConnectionState == FenrivioConnectionState.Disconnected);
        }

        /// <summary>
        /// The console port answers with the login prompt and then the home-directory prompt,
        /// neither ended by a line break: both must end a line for the login to go through, and
        /// the shell keeps that prompt after it.
        /// </summary>
        [Fact]
        public void SerialGatewayAndRs232ConnectThroughTheLoginConsole()
        {
            using (var head = new Head())
            {
                // In gateway mode the serial connection goes to the TCP location, here the console
                // port.
                Head.Unit.TcpLocation = head.Console;
                Head.Unit.IsSerialGateway = true;
                Head.Call((ok, fail) => Head.Unit.OpenSerial(ok, fail));
                Assert.Equal(FenrivioConnectionState.Connected, Head.Unit.ConnectionState);
                Assert.Equal(21, Head.Unit.FenrivioConfigFile.VariableCount);
                Head.Unit.CloseConnection();
                Head.Until(() => Head.Unit.ConnectionState == FenrivioConnectionState.Disconnected);

                // RS232: a pseudo-terminal joined to the console port stands for the line.
                var tty = Path.Combine(head.DataDir, "..", Path.GetFileName(head.DataDir) + "-tty");
                // socat creates a raw pseudo-terminal without echo, links it at tty and joins it
                // to the console port.
                using (var socat = Process.Start("socat", "pty,link=" + tty + ",raw,echo=0 tcp:" + head.Console))
                {
                    try
                    {
                        // The link appears only once socat has set it up, so the test waits for
                        // it.
                        Head.Until(() => File.Exists(tty));
                        // With the gateway flag off, OpenSerial opens PortName instead of the TCP
                        // location.
                        Head.Unit.IsSerialGateway = false;
                        Head.Unit.PortName = tty;
                        Head.Call((ok, fail) => Head.Unit.OpenSerial(ok, fail));
                        Assert.Equal("0001", Head.Unit.SerialNumber);
                        Assert.Equal(FenrivioMode.Idle, Head.Unit.FenrivioStatus.Mode);
                        Head.Unit.CloseConnection();
                        Head.Until(() => Head.Unit.ConnectionState == FenrivioConnectionState.Disconnected);
                    }
                    finally
                    {
                        // Disposing a Process object does not end the process, so socat is killed
                        // explicitly.
                        socat.Kill();
                    }
                }
            }
        }

        [Fact]
        public void TcpStreamClosesAfterThePeerResetsAndWhenClosedTwice()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var stream = new TcpStream("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                // Lingering on with a zero timeout makes closing the accepted socket send a reset
                // instead of a normal close.
                using (var peer = listener.AcceptSocket())
                    peer.LingerState = new LingerOption(true, 0);
                // A read after the reset must throw SocketException.
                Assert.Throws<SocketException>(() => stream.Read(new byte[1], 0, 1));

                // Close followed by Dispose must both return without throwing.
                stream.Close();
                stream.Dispose();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}

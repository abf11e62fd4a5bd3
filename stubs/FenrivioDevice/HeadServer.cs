// Stands in for the FENRIVIO sensor head: accepts connections on its shell port (a root shell,
// as reached over the network) and its console port (the login console that RS232 or a serial
// gateway reaches), both on loopback addresses only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenrivioDevice
{
    public class HeadServer : IDisposable
    {
        private readonly Head head;
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public HeadServer(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            head = new Head(dataDir);
        }

        public IPEndPoint ShellEndPoint { get; private set; }
        public IPEndPoint ConsoleEndPoint { get; private set; }

        /// <summary>Listens on "host:port" for each port; port 0 takes a free one.</summary>
        public void Start(string shellLocation, string consoleLocation)
        {
            ShellEndPoint = Listen(shellLocation, true);
            ConsoleEndPoint = Listen(consoleLocation, false);
        }

        private IPEndPoint Listen(string location, bool isShellPort)
        {
            var parts = location.Split(':');
            var address = IPAddress.Parse(parts[0]);
            if (!IPAddress.IsLoopback(address))
                throw new ArgumentException("The stand-in only listens on loopback addresses: " + location);
            var listener = new TcpListener(address, int.Parse(parts[1]));
            listener.Start();
            lock (listeners) listeners.Add(listener);
            new Thread(() => Accept(listener, isShellPort)) { IsBackground = true }.Start();
            return (IPEndPoint)listener.LocalEndpoint;
        }

        private void Accept(TcpListener listener, bool isShellPort)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (listeners) clients.Add(client);
                    var session = new TerminalSession(head, client.GetStream(), isShellPort);
                    new Thread(() => { session.Run(); client.Close(); }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            lock (listeners)
            {
                listeners.ForEach(l => l.Stop());
                clients.ForEach(c => c.Close());
            }
            head.Dispose();
        }
    }
}

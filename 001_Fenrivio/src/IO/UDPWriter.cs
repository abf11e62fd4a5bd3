/*
 * Sends records as UDP datagrams to the host:port given by Location. Prepare resolves the host,
 * binds and connects a socket, and starts a timer if Interval is positive. ProcessRecord keeps the
 * latest record per channel and, without a timer, queues an immediate send. Each timer tick takes
 * and clears the three latest records under the lock, then sends them outside it. Dispose closes
 * the socket and stops the timer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenrivio.Util;

namespace Fenrivio.IO
{
    /// <summary>
    /// Represents a UDP sender.
    /// </summary>
    public class UDPWriter : FenrivioWriter
    {
        readonly object locker = new object();

        private string host;
        private int port;

        private TimeSpan interval;

        private Socket socket;
        private IPEndPoint destination;

        private Timer timer;

        /// <summary>
        /// Newest record per channel; a later record replaces an unsent one, so with a timer at
        /// most one record per channel goes out per tick.
        /// </summary>
        private FenrivioRecord lastLu;
        private FenrivioRecord lastLsky;
        private FenrivioRecord lastEd;

        /// <summary>
        /// Gets the host to which messages are sendt.
        /// </summary>
        /// <value>The host.</value>
        public string Host { get { return host; } }
        /// <summary>
        /// The port to which messages are sendt on Host.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get { return port; } }
        /// <summary>
        /// The interval at which messages are sendt.
        /// </summary>
        /// <value>The interval.</value>
        public TimeSpan Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        /// <summary>
        /// Sets up this instance for recording.
        /// </summary>
        public override void Prepare()
        {
            lock (locker)
            {
                // A non-null socket marks a prepared instance, so a second Prepare throws instead
                // of replacing it.
                if (socket != null)
                    throw new InvalidOperationException("Already prepared.");

                // Location must split on ':' into exactly two parts, such as "host:5000"; an IPv6
                // literal has more colons and is rejected here.
                var tokens = Location.Split(':');
                if (tokens.Length != 2)
                    throw new ArgumentException("The location is not in the form 'host:port'");
                int port;
                if (!Int32.TryParse(tokens[1], out port))
                    throw new ArgumentException("The location is not in the form 'host:port'");
                host = tokens[0];
                this.port = port;

                var ipAddresses = Dns.GetHostAddresses(host);
                if (ipAddresses == null || ipAddresses.Length < 1)
                    throw new System.IO.IOException("Could not resolve host [" + host + "]");
                IPAddress ipAddress = ipAddresses[0];
                destination = new IPEndPoint(ipAddress, port);

                try
                {
                    socket = new Socket(ipAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    // Binds to an ephemeral local port on any interface of the destination's family.
                    socket.Bind(new IPEndPoint(ipAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));

                    // For a multicast group the socket also joins it and sets a time-to-live of 5
                    // hops.
                    if (IsMulticastAddress(ipAddress))
                    {
                        socket.SetSocketOption(SocketOptionLevel.IP,
                                                 SocketOptionName.AddMembership,
                                                 new MulticastOption(ipAddress));
                        socket.SetSocketOption(SocketOptionLevel.IP,
                                                 SocketOptionName.MulticastTimeToLive,
                                                 5);
                    }

                    // Connecting the datagram socket fixes the destination, so Send needs no
                    // address.
                    socket.Connect(destination);

                }
                catch (Exception)
                {
                    // On failure the partial socket is released and the field cleared, so the
                    // instance stays unprepared and Prepare can be called again.
                    if (socket != null)
                        socket.Dispose();
                    socket = null;
                    throw;
                }

                // With a zero or negative Interval no timer is made, and ProcessRecord sends each
                // record as it arrives.
                if (Interval > TimeSpan.Zero)
                    timer = new Timer(x => Timer_Fire(), null, Interval, Interval);
            }
        }

        private void Timer_Fire()
        {
            FenrivioRecord toSendEd;
            FenrivioRecord toSendLu;
            FenrivioRecord toSendLsky;

            // Records are taken and cleared under the lock, so one arriving while sending is in
            // progress waits for the next tick.
            lock (locker)
            {
                toSendEd = lastEd;
                lastEd = null;
                toSendLu = lastLu;
                lastLu = null;
                toSendLsky = lastLsky;
                lastLsky = null;
            }

            // Serialize messages
            if (toSendEd != null)
                Send(toSendEd);
            // Sends go in the order Ed, Lu, LSky with 30 ms pauses between them, even when a slot
            // is empty.
            Thread.Sleep(30);
            if (toSendLu != null)
                Send(toSendLu);
            Thread.Sleep(30);
            if (toSendLsky != null)
                Send(toSendLsky);
        }

        private void Send(FenrivioRecord record)
        {
            // Convert to ASCII
            byte[] buffer = ToBytes(record.String);

            try
            {
                socket.Send(buffer);
            }
            catch (Exception ex)
            {
                // Errors, including a socket closed or cleared by Dispose meanwhile, are logged
                // and not rethrown, since this runs on timer or pool threads.
                logger.LogError("SendFailure", ex);
            }
        }
        /// <summary>
        /// Records a FenrivioRecord.
        /// </summary>
        /// <param name="record">The record.</param>
        public override void ProcessRecord(FenrivioRecord record)
        {
            lock (locker)
            {
                // Records arriving before Prepare or after Dispose are dropped.
                if (socket == null) return;

                // A channel outside these three is not stored, but is still sent immediately when
                // there is no timer.
                switch (record.Spectrometer)
                {
                    case FenrivioChannel.Ed:
                        lastEd = record;
                        break;
                    case FenrivioChannel.LSky:
                        lastLsky = record;
                        break;
                    case FenrivioChannel.Lu:
                        lastLu = record;
                        break;
                }

                // The send runs on a pool thread so the caller does not wait on the network.
                if (timer == null)
                    ThreadPooling.QueueUserWorkItem(() => Send(record));
            }
        }

        /// <summary>
        /// Performs an application-defined task associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            lock (locker)
            {
                if (socket != null)
                {
                    try { socket.Dispose(); }
                    catch (Exception) { }
                    socket = null;

                    // The timer is disposed only when a socket existed, which holds because the
                    // timer is made only after a successful connect.
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        private static bool IsMulticastAddress(IPAddress ipAddress)
        {
            byte[] addressBytes = ipAddress.GetAddressBytes();
            // Only 4-byte IPv4 addresses can qualify; IPv6 multicast returns false.
            if (addressBytes.Length != 4)
                return false;
            for (int i = 0xe0; i < 0xf0; i++)
            {
                if (addressBytes[0] == i)
                    return true;
            }
            return false;
        }

        private static byte[] ToBytes(string str)
        {
            int length = str.Length;

            byte[] bytes = new byte[length];

            // Each char keeps only its low byte, so chars above 255 are truncated rather than
            // encoded.
            for (int i = 0; i < length; i++)
                bytes[i] = (byte)(str[i] & 0xFF);

            return bytes;
        }
    }
}

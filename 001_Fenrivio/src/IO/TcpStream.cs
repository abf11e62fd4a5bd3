using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Fenrivio.IO
{
    /// <summary>
    /// Represents a Tcp Stream.
    /// </summary>
    public class TcpStream : Stream
    {
        /// <summary>
        /// Kept as given so Location reports the exact text passed in, even though host and port
        /// are parsed out of it.
        /// </summary>
        private string location;
        private string host;
        private int port;

        /// <summary>
        /// Created once by Connect in the constructor and never replaced, so a dropped connection
        /// needs a new TcpStream.
        /// </summary>
        private Socket socket;

        /// <summary>
        /// Counts bytes received so far. The stream cannot seek, so Length is a running total of
        /// reads, not a size.
        /// </summary>
        private long length;
        /// <summary>
        /// Counts bytes sent so far. It only grows with writes and has nothing to do with where the
        /// next read starts.
        /// </summary>
        private long position;

        /// <summary>
        /// Gets the location.
        /// </summary>
        /// <value>The location.</value>
        public string Location { get { return location; } }
        /// <summary>
        /// Gets the host.
        /// </summary>
        /// <value>The host.</value>
        public string Host { get { return host; } }
        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get { return port; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpStream"/> class.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <exception cref="System.ArgumentException"></exception>
        public TcpStream(string location)
        {
            this.location = location;

            // Splitting on every colon means an IPv6 literal such as "::1:4000" gives more than
            // two tokens and is rejected.
            string[] tokens = location.Split(':');
            if (tokens.Length != 2)
                throw new ArgumentException("The location is not in the form 'host:port'");
            int port;
            // Only the port is checked here. An empty or unknown host fails later in Connect, when
            // it is resolved.
            if (!Int32.TryParse(tokens[1], out port))
                throw new ArgumentException("The location is not in the form 'host:port'");
            host = tokens[0];
            this.port = port;

            // Connecting in the constructor means a returned instance is already connected, and an
            // unreachable host throws from new TcpStream.
            Connect();
        }

        private void Connect()
        {
            // Only the first resolved address is tried. If it refuses the connection, the other
            // addresses are never attempted.
            var ipAddresses = Dns.GetHostAddresses(host);
            if (ipAddresses == null || ipAddresses.Length < 1)
                throw new IOException("Could not resolve host [" + host + "]");
            IPAddress ipAddress = ipAddresses[0];

            try
            {
                socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Timeouts are in milliseconds: sends fail after 30 s, receives after 60 s with no
                // data, and the failure surfaces as an exception from Read or Write.
                socket.SendTimeout = 30000;
                socket.ReceiveTimeout = 60000;
                socket.Connect(new IPEndPoint(ipAddress, port));
            }
            catch (Exception)
            {
                // On a failed connect the socket is disposed so the handle is not left open, and
                // the original exception is then rethrown.
                if (socket != null)
                    socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
        /// </summary>
        /// <returns>
        /// true if the stream supports reading; otherwise, false.
        /// </returns>
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
        /// </summary>
        /// <returns>
        /// true if the stream supports seeking; otherwise, false.
        /// </returns>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
        /// </summary>
        /// <returns>
        /// true if the stream supports writing; otherwise, false.
        /// </returns>
        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.
        /// </summary>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        public override void Flush()
        {
        }

        /// <summary>
        /// When overridden in a derived class, gets the length in bytes of the stream.
        /// </summary>
        /// <returns>
        /// A long value representing the length of the stream in bytes.
        /// </returns>
        /// <exception cref="T:System.NotSupportedException">
        /// A class derived from Stream does not support seeking.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override long Length
        {
            // This reports bytes received so far instead of throwing, so code that expects Length
            // to be a fixed size will see it grow.
            get { return length; }
        }

        /// <summary>
        /// When overridden in a derived class, gets or sets the position within the current stream.
        /// </summary>
        /// <returns>
        /// The current position within the stream.
        /// </returns>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support seeking.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override long Position
        {
            // Reports bytes written, not a read offset. Setting it throws because the stream
            // cannot seek.
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between <paramref name="offset"/> and (<paramref name="offset"/> + <paramref name="count"/> - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
        /// <returns>
        /// The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
        /// </returns>
        /// <exception cref="T:System.ArgumentException">
        /// The sum of <paramref name="offset"/> and <paramref name="count"/> is larger than the buffer length.
        /// </exception>
        /// <exception cref="T:System.ArgumentNullException">
        /// <paramref name="buffer"/> is null.
        /// </exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// <paramref name="offset"/> or <paramref name="count"/> is negative.
        /// </exception>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support reading.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks until data arrives or the 60 s receive timeout passes. A return of 0 means
            // the peer closed the connection.
            int bytesRead = socket.Receive(buffer, offset, count, SocketFlags.None);
            if (bytesRead > 0)
                Interlocked.Add(ref length, bytesRead);
            return bytesRead;
        }

        /// <summary>
        /// When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="count"/> bytes from <paramref name="buffer"/> to the current stream.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        /// <exception cref="T:System.ArgumentException">
        /// The sum of <paramref name="offset"/> and <paramref name="count"/> is greater than the buffer length.
        /// </exception>
        /// <exception cref="T:System.ArgumentNullException">
        /// <paramref name="buffer"/> is null.
        /// </exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// <paramref name="offset"/> or <paramref name="count"/> is negative.
        /// </exception>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support writing.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Send blocks until the data is handed to the socket, or throws once the 30 s send
            // timeout passes.
            socket.Send(buffer, offset, count, SocketFlags.None);

            Interlocked.Add(ref position, count);
        }

        /// <summary>
        /// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
        /// </summary>
        /// <filterpriority>1</filterpriority>
        public override void Close()
        {
            if (socket != null)
            {
                // Shutdown throws if the peer has dropped the connection or the socket was already
                // closed; the socket is closed all the same.
                try { socket.Shutdown(SocketShutdown.Both); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                socket.Close();
            }

            base.Close();
        }

        /// <summary>
        /// When overridden in a derived class, sets the position within the current stream.
        /// </summary>
        /// <returns>
        /// The new position within the current stream.
        /// </returns>
        /// <param name="offset">A byte offset relative to the <paramref name="origin"/> parameter.</param>
        /// <param name="origin">A value of type <see cref="T:System.IO.SeekOrigin"/> indicating the reference point used to obtain the new position.</param>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support seeking, such as if the stream is constructed from a pipe or console output.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// When overridden in a derived class, sets the length of the current stream.
        /// </summary>
        /// <param name="value">The desired length of the current stream in bytes.</param>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support both writing and seeking, such as if the stream is constructed from a pipe or console output.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}

using System;
using System.IO;
using System.IO.Ports;

namespace Fenrivio.IO
{
    /// <summary>
    /// Implementing a System.IO.Stream interface for serial port communication.
    /// It implements reading from and writing to the serial port.
    /// This class wraps and utilizes the MS.System.IO.Ports.SerialPort class.
    /// </summary>
    public class SerialStream : Stream
    {
        private SerialPort serialPort;

        /// <summary>
        /// Counts bytes received so far, since the stream cannot seek. The lock in Read guards it,
        /// but Write does not take that lock.
        /// </summary>
        private long length;
        private long position;

        private object locker = new object();

        public SerialStream(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);

            // Timeouts are in milliseconds. A read that waits 60 s with no data throws
            // TimeoutException instead of returning 0.
            serialPort.ReadTimeout = 60000;
            serialPort.WriteTimeout = 30000;

            // The port is opened in the constructor, so a busy or missing port throws from new
            // SerialStream.
            serialPort.Open();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get { return length; }
        }

        public override long Position
        {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (locker)
            {
                // SerialPort.Read blocks until at least one byte arrives and may return fewer than
                // count.
                int bytesRead = serialPort.Read(buffer, offset, count);
                if (bytesRead > 0)
                    length += bytesRead;
                return bytesRead;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
            position += count;
        }

        /// <summary>
        /// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
        /// </summary>
        /// <filterpriority>1</filterpriority>
        public override void Close() 
        {
            if (serialPort != null)
                serialPort.Close();
            base.Close(); 
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}

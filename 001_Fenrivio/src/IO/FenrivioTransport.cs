/*
 * Turns a byte stream into a line-based command channel. The constructor starts a background loop
 * on the thread pool that reads characters and splits them into lines at CR LF or at a known
 * prompt. Long lines that start with a digit go to RecordArrived, a "Session Start Time:" block is
 * gathered into one header for SessionStarted, and all other lines are queued. Callers take queued
 * lines with ReadLine and its helpers, which block on the queue's monitor until a line arrives, a
 * timeout passes, or Dispose wakes them. Writes go straight to the stream as one byte per
 * character, ending in CR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fenrivio.Util;

namespace Fenrivio.IO
{
    public class FenrivioTransport : IDisposable
    {
        public event Action<string> RecordArrived;
        public event Action<Exception> ReadFailure;

        public bool IsDisposed { get { return isDisposed; } }

        public int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        public bool FilterOutRecords
        {
            get { return filterOutRecords; }
            set { filterOutRecords = value; }
        }

        public event Action<string> SessionStarted;

        /// <summary>
        /// Guards the change to isDisposed and the reporting of read failures, so a failure caused
        /// by Dispose closing the stream is not reported.
        /// </summary>
        private object locker = new object();

        private Stream stream;
        private static readonly byte[] CrLnConstant = new[] { (byte)'\r', (byte)'\n' };
        private static readonly byte[] CrConstant = new[] { (byte)'\r' };
        /// <summary>
        /// Reused by every WriteLine under writeLock and grown when a line does not fit.
        /// </summary>
        private byte[] writeBuffer = new byte[128];
        private ByteReader byteReader;
        /// <summary>
        /// Prompts that end a line without CR LF, so a prompt that waits for input is still
        /// delivered as a line.
        /// </summary>
        private static string[] LineBreakTokens = new[] { "FENRIVIO login:", "Password:", "! $", "> ", "/ #", "/usr/fenrivio $ ", "~ $" };
        private static int LongestToken = LineBreakTokens.Max(token => token.Length);
        private StringBuilder sb = new StringBuilder();
        private bool isDisposed;
        /// <summary>
        /// Also serves as the monitor that readers wait on and that the reading loop and Dispose
        /// pulse.
        /// </summary>
        private Queue<string> lines = new Queue<string>();
        /// <summary>
        /// Any value of zero or less makes ReadLine() wait without limit.
        /// </summary>
        private int readTimeout = -1;
        /// <summary>
        /// When false, records and session headers are queued like any other line and no record or
        /// session event is raised.
        /// </summary>
        private bool filterOutRecords = true;

        private object writeLock = new object();
        private object readLock = new object();

        private Logger logger = new Logger();

        public FenrivioTransport(Stream stream)
        {
            logger.Source = this;

            this.stream = stream;
            byteReader = new ByteReader(stream);

            ThreadPooling.QueueUserWorkItem(() => StartReading());
        }

        public void WriteLine(string str)
        {
            lock (writeLock)
            {
                logger.Log("WriteLine", "line:{0}", Logger.Escape(str));

                int length = str.Length;
                // Example: a 127-character line needs 129 bytes, which is more than 128, so the
                // buffer becomes 254 bytes and is kept for later writes.
                if (length + 2 > writeBuffer.Length)
                {
                    writeBuffer = new byte[length * 2];
                }

                // Each character is cut to its low byte, so only single-byte characters go out
                // unchanged.
                ToBuffer(str, writeBuffer, 0);
                // Only CR is appended, so length + 1 bytes are sent.
                Array.Copy(CrConstant, 0, writeBuffer, length, 1);

                stream.Write(writeBuffer, 0, length + 1);
            }
        }

        public void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(format, args));
        }

        public void WriteLine()
        {
            WriteLine(string.Empty);
        }

        public void Dispose()
        {
            bool shouldPulse = false;

            lock (locker)
            {
                if (!isDisposed)
                {
                    isDisposed = true;

                    logger.Log("DisposingTransport");

                    // Closing the stream also makes the reading loop fail, but its catch sees
                    // isDisposed already set and reports nothing.
                    stream.Dispose();
                    shouldPulse = true;
                }
            }

            // The pulse happens outside locker, so the two locks are never held together; woken
            // readers then throw IOException.
            if (shouldPulse)
            {
                lock (lines)
                {
                    Monitor.PulseAll(lines);
                }
            }
        }

        /// <summary>
        /// Waits according to ReadTimeout and throws TimeoutException when that wait runs out.
        /// </summary>
        public string ReadLine()
        {
            string line = GetLine();

            return line;
        }

        /// <summary>
        /// Returns null when no line arrives within timeout milliseconds instead of throwing.
        /// </summary>
        public string ReadLine(int timeout)
        {
            string line = GetLine(timeout);

            return line;
        }

        /// <summary>
        /// Drops every queued line unread, for example stale responses left before a new command is
        /// sent.
        /// </summary>
        public void Flush()
        {
            lock (lines)
            {
                int count = lines.Count;
                lines.Clear();
                logger.Fine("Flush", "{0} lines flushed.", count);
            }
        }

        private string GetLine()
        {
            lock (lines)
            {
                // The condition is checked again after each wake, because PulseAll wakes every
                // waiter and another reader may already have taken the line.
                while (lines.Count == 0 && !isDisposed)
                {
                    int timeout = readTimeout;

                    if (timeout <= 0)
                    {
                        Monitor.Wait(lines);
                    }
                    else
                    {
                        // The timeout restarts after every wake, so the total wait can be longer
                        // than ReadTimeout.
                        if (!Monitor.Wait(lines, timeout))
                        {
                            throw new TimeoutException("Waited more than " + timeout + "ms for a response.");
                        }
                    }
                }

                // After disposal this throws even if lines are still queued.
                if (isDisposed)
                {
                    throw new IOException("Stream has been closed.");
                }

                return lines.Dequeue();
            }
        }

        private string GetLine(int timeout)
        {
            if (timeout <= 0) { throw new ArgumentException("Timeout must be greater than 0."); }

            lock (lines)
            {
                while (lines.Count == 0 && !isDisposed)
                {
                    // As in GetLine(), each wake restarts the full timeout.
                    if (!Monitor.Wait(lines, timeout))
                    {
                        return null;
                    }
                }

                if (isDisposed)
                {
                    throw new IOException("Stream has been closed.");
                }

                return lines.Dequeue();
            }
        }

        /// <summary>
        /// Runs until DoReadLine throws; no other path leaves the loop. Events are raised on this
        /// background thread.
        /// </summary>
        private void StartReading()
        {
            try
            {
                while (true)
                {
                    var line = DoReadLine();

                    // Example: with filtering on, a 151-character line that starts with '1' is a
                    // record; a 150-character line is queued instead.
                    if (line.Length > 150 && IsDigit(line[0]) && filterOutRecords)
                    {
                        logger.Log("SpectraReceived");

                        if (RecordArrived != null)
                        {
                            RecordArrived(line);
                        }

                        // The line after a record is read and discarded without being queued; if
                        // it is not ">", this is only logged.
                        string str = DoReadLine();
                        if (!str.Equals(">"))
                        {
                            logger.LogError("SpectraResponse", "Never received the '>' after the spectra.");
                        }
                    }
                    else if (filterOutRecords && line.StartsWith("Session Start Time:"))
                    {
                        logger.Log("SessionStarted");

                        var header = new StringBuilder();
                        header.Append(line);

                        // Lines are collected until ">" or "FENRIVIO Status:". That terminator is
                        // queued, so a caller waiting for the prompt still sees it, and the lines
                        // before it are joined with CR LF.
                        while (true)
                        {
                            line = DoReadLine();

                            if (line.Equals(">"))
                            {
                                lock (lines)
                                {
                                    lines.Enqueue(">");

                                    Monitor.PulseAll(lines);
                                }
                                break;
                            }
                            else if (line.Equals("FENRIVIO Status:"))
                            {
                                lock (lines)
                                {
                                    lines.Enqueue("FENRIVIO Status:");

                                    Monitor.PulseAll(lines);
                                }
                                break;
                            }
                            else
                            {
                                header.AppendFormat("\r\n{0}", line);
                            }
                        }

                        // Raised only after the terminator has been queued.
                        if (SessionStarted != null)
                        {
                            SessionStarted(header.ToString());
                        }
                    }
                    else
                    {
                        lock (lines)
                        {
                            lines.Enqueue(line);

                            Monitor.PulseAll(lines);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lock (locker)
                {
                    if (!isDisposed)
                    {
                        logger.LogError("ReadFailure", ex);

                        if (ReadFailure != null)
                        {
                            ReadFailure(ex);
                        }
                    }
                }
            }
        }

        private string DoReadLine()
        {
            lock (readLock)
            {
                // sb is shared, so the whole read runs under readLock.
                sb.Length = 0;

                bool rn = false;
                char last = '\0';

                while (!rn)
                {
                    char c = byteReader.ReadChar();

                    // The LF is not appended but the CR already is; Trim removes it later.
                    if (c == '\n' && last == '\r')
                    {
                        rn = true;
                        break;
                    }

                    last = c;
                    sb.Append(c);

                    // Tokens are checked only while the line is no longer than the longest token, so a
                    // prompt text inside a longer line does not split it.
                    if (sb.Length <= LongestToken)
                    {
                        foreach (string token in LineBreakTokens)
                        {
                            // Example: after "/ #" arrives, sb ends with that 3-character token,
                            // so the line ends even though no CR LF follows.
                            if (EndsWith(sb, token))
                            {
                                rn = true;
                                break;
                            }
                        }
                    }
                }

                // Trim also strips the trailing space of tokens such as "> ", which is why the
                // record path compares with ">".
                var line = sb.ToString().Trim();
                logger.Log("ReadLine", "line:{0}", Logger.Escape(line));

                return line;
            }
        }

        /// <summary>
        /// Skips empty lines. ReadLine() never returns null, because it throws on timeout or
        /// disposal instead.
        /// </summary>
        public string ReadNonEmptyLine()
        {
            string line = null;
            do
            {
                line = ReadLine();
            } while (string.IsNullOrEmpty(line));

            return line;
        }

        /// <summary>
        /// Consumes exactly one line and compares it without regard to case; a mismatch throws
        /// UnexpectedResponseException.
        /// </summary>
        public string ReadLineExpectingResponse(string str)
        {
            string line = ReadLine();
            if (line.Equals(str, StringComparison.OrdinalIgnoreCase))
            {
                return line;
            }
            else
            {
                throw new UnexpectedResponseException("Did not receive get expected response '" + str + "'");
            }
        }

        /// <summary>
        /// Discards lines until one matches without regard to case; each read follows ReadTimeout.
        /// </summary>
        public string ReadUntil(string line)
        {
            string ret;
            do
            {
                ret = ReadLine();
            } while (!ret.Equals(line, StringComparison.OrdinalIgnoreCase));

            return ret;
        }

        /// <summary>
        /// Returns the first line that matches any of the given strings without regard to case,
        /// discarding the lines before it.
        /// </summary>
        public string ReadUntil(params string[] lines)
        {
            while (true)
            {
                string current = ReadLine();
                foreach (string str in lines)
                {
                    if (current.Equals(str, StringComparison.OrdinalIgnoreCase))
                    {
                        return current;
                    }
                }
            }
        }

        public void ConsumeUntil(string ack, string nack)
        {
            ConsumeUntil(ack, nack, 0);
        }

        /// <summary>
        /// With a positive timeout, silence for that long ends the call quietly as if ack had come;
        /// with 0, ReadTimeout applies. A null nack means only ack ends the wait. Example: ack
        /// "OK", nack "ERR" and lines "x", "ERR" make it throw.
        /// </summary>
        public void ConsumeUntil(string ack, string nack, int timeout)
        {
            string str;
            do
            {
                str = timeout > 0 ? ReadLine(timeout) : ReadLine();
                if (str == null)
                    return;
                if (str.Equals(ack, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            } while (nack == null || !str.Equals(nack, StringComparison.OrdinalIgnoreCase));
            throw new UnexpectedResponseException("Unexpectedly got '" + nack + "'");
        }

        public void ConsumeUntil(string ack, int timeout)
        {
            ConsumeUntil(ack, null, timeout);
        }

        public void ConsumeUntil(string ack)
        {
            ConsumeUntil(ack, null, 0);
        }

        /// <summary>
        /// Subscribers are attached directly to the internal logger.
        /// </summary>
        public event LogHandler Logging
        {
            add { logger.Logging += value; }
            remove { logger.Logging -= value; }
        }

        /// <summary>
        /// The buffer must hold offset + str.Length bytes; each character keeps only its low 8
        /// bits.
        /// </summary>
        private static void ToBuffer(string str, byte[] buffer, int offset)
        {
            int length = str.Length;
            for (int i = 0; i < length; i++)
            {
                buffer[i + offset] = (byte)str[i];
            }
        }

        private static bool Matches(StringBuilder sb, string str)
        {
            return Matches(sb, str, 0);
        }

        /// <summary>
        /// Compares str with sb starting at offset; the caller must make sure offset + str.Length
        /// is within sb.
        /// </summary>
        private static bool Matches(StringBuilder sb, string str, int offset)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (sb[i + offset] != str[i]) { return false; }
            }

            return true;
        }

        private static bool EndsWith(StringBuilder sb, string str)
        {
            // The length check comes first, so the offset is never negative. Example: for "ab> "
            // and "> ", the offset is 2.
            return sb.Length >= str.Length && Matches(sb, str, sb.Length - str.Length);
        }

        private static bool IsDigit(char c)
        {
            // Accepts only ASCII '0' to '9', unlike char.IsDigit, which also accepts other Unicode
            // digits.
            return c >= '0' && c <= '9';
        }
    }
}

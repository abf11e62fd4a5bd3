/*
 * Reads a stream as chars one byte at a time, refilling a 64 KiB buffer only after every buffered
 * byte has been consumed.
 */
using System.IO;

namespace Fenrivio.IO
{
    /// <summary>
    /// A class wrapping the reading of bytes enabling reading chars.
    /// </summary>
    class ByteReader
    {
        Stream stream;
        byte[] buffer = new byte[65536];
        int readPtr = 0;
        int bytesIn = 0;

        public ByteReader(Stream stream)
        {
            this.stream = stream;
        }

        public char ReadChar()
        {
            if (readPtr >= bytesIn)
            {
                int read = stream.Read(buffer, 0, buffer.Length);

                if (read <= 0)
                    throw new EndOfStreamException();

                bytesIn = read;
                readPtr = 0;
            }

            // Each byte becomes the char with the same code, 0 to 255, with no text decoding.
            return (char)buffer[readPtr++];
        }
    }
}

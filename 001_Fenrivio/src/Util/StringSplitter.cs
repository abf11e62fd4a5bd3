/*
 * Splits a string on one delimiter, one part at a time, keeping a read position so each call
 * returns the next part, trimmed.
 */
using System;

namespace Fenrivio.Util
{
    internal class StringSplitter
    {
        private string str;
        private char delimiter;
        private int readPtr;
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();

        internal StringSplitter(string str, char delimiter)
        {
            this.str = str;
            this.delimiter = delimiter;
        }

        /// <summary>
        /// Throws InvalidOperationException once no part is left.
        /// </summary>
        internal string ReadNext()
        {
            string ret;

            if (TryReadNext(out ret))
            {
                return ret;
            }

            throw new InvalidOperationException("Another part is not available");
        }

        /// <summary>
        /// Example: "a, b,,c," with ',' gives "a", "b", "", "c" and then false; a trailing
        /// delimiter adds no empty last part, and an empty string gives false at once.
        /// </summary>
        internal bool TryReadNext(out string part)
        {
            if (readPtr >= str.Length)
            {
                part = null;
                return false;
            }

            sb.Length = 0;
            while (readPtr < str.Length)
            {
                char c = str[readPtr++];
                if (c == delimiter) { break; }

                sb.Append(c);
            }

            part = sb.ToString().Trim();
            return true;
        }
    }
}

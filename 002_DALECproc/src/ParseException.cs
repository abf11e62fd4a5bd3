namespace DALECproc
{
    using System;

    /// <summary>
    /// Thrown when input data cannot be parsed
    /// </summary>
    public class ParseException : Exception
    {
        /// <summary>
        /// Carries only a message, so callers that report it show just that text; the line number
        /// is built into the text where it is known.
        /// </summary>
        public ParseException(string msg) : base(msg)
        {
        }
    }
}

using System;

namespace Fenrivio.IO
{
    /// <summary>
    /// Thrown when an unexpected response is returned from a command.
    /// </summary>
    public class UnexpectedResponseException : Exception
    {
        /// <summary>
        /// Creates the exception with no message, so the base Exception supplies its default text.
        /// </summary>
        public UnexpectedResponseException()
        {
        }

        public UnexpectedResponseException(string msg)
            : base(msg)
        {
        }
    }
}

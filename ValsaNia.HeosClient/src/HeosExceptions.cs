/*
 * Exceptions the client raises, all derived from one base type that carries an optional numeric
 * error id. Subclasses add the failing command or the host; the connection and timeout variants
 * always leave the error id null.
 */
using System;

namespace ValsaNia.HeosClient
{
    public class HeosException : Exception
    {
        /// <summary>
        /// Null unless a caller passes an id; the connection and timeout subclasses never do.
        /// </summary>
        public int? ErrorId { get; }

        public HeosException(string message, int? errorId = null, Exception? innerException = null)
            : base(message, innerException)
        {
            ErrorId = errorId;
        }
    }

    public class HeosCommandException : HeosException
    {
        public string Command { get; }
        public HeosCommandException(string command, string message, int? errorId = null)
            : base(message, errorId)
        {
            Command = command;
        }
    }

    public class HeosConnectionException : HeosException
    {
        public string Host{ get; }
        public HeosConnectionException(string host, string message, Exception? innerException = null)
            : base(message, null, innerException)
        {
            Host = host;
        }
    }
    public class HeosTimeoutException : HeosException
    {
        public string Command { get; }
        /// <summary>
        /// The message uses TotalSeconds, so a 2.5-second timeout reads "timed out after 2.5
        /// seconds."
        /// </summary>
        public HeosTimeoutException(string command, TimeSpan timeout)
            : base($"Command '{command}' timed out after {timeout.TotalSeconds} seconds.")
        {
            Command = command;
        }
    }
}

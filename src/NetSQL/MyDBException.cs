/*
 * Custom exception that carries a message and can wrap an underlying cause.
 */
using System;

namespace NetSQL
{
    public class MyDbException : Exception
    {
        public MyDbException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The wrapped exception stays reachable through the InnerException property.
        /// </summary>
        public MyDbException(string msg , Exception innerException)
            : base(msg , innerException)
        {
        }
    }
}

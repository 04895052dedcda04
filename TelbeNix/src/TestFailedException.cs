/*
 * Exception signalling a failed test, optionally wrapping its cause.
 */
using System;

namespace TelbeNix
{
    internal class TestFailedException : Exception
    {
        /// <summary>
        /// Cause defaults to null when only a message is passed.
        /// </summary>
        internal TestFailedException(string msg, Exception innerException = null) : base (msg, innerException)
        {

        }
    }
}

/*
 * Declares an exception type that carries a message and, optionally, the underlying exception that
 * caused it.
 */
using System;

namespace Syvetra
{
    public class FwCommException : Exception
    {
        public FwCommException(string message) : base(message) { }
        public FwCommException(string message, Exception innerException) : base(message, innerException) { }
    }
}

/*
 * Custom exception type that adds no members, only three constructors that pass message and inner
 * exception through to Exception.
 */
using System;

namespace Syvetra.Tools
{
    [Serializable]
    public class TTKeyValueStrException : Exception
    {
        public TTKeyValueStrException(string message) : base(message) { }
        public TTKeyValueStrException() { }
        public TTKeyValueStrException(string message, Exception innerException) : base(message, innerException) { }
    }
}

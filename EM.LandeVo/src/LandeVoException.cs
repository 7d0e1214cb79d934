/*
 * Exception type for LandeVo errors, with constructors taking no arguments, a message, or a
 * message plus inner exception, and a protected constructor for runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace EM.LandeVo
{
    [Serializable]
    public class LandeVoException : Exception
    {
        public LandeVoException(string message) : base(message) { }

        public LandeVoException() : base() { }

        public LandeVoException(string message, Exception innerException) : base(message, innerException) { }
         

        protected LandeVoException(SerializationInfo serializationInfo, StreamingContext streamingContext)
        { }
    }
}

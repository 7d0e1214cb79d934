using System;
using System.Runtime.Serialization;

namespace EM.LandeVo
{
    /// <summary>
    /// Derives from Exception, not LandeVoException, so handlers catching LandeVoException do not
    /// catch this one.
    /// </summary>
    [Serializable]
    public class LandeVoMissingTransitionException : Exception
    {

        public LandeVoMissingTransitionException(string message) : base(message) { }

        public LandeVoMissingTransitionException() : base() { }

        public LandeVoMissingTransitionException(string message, Exception innerException) : base(message, innerException) { }

        protected LandeVoMissingTransitionException(SerializationInfo serializationInfo, StreamingContext streamingContext)
        { }
    }
}

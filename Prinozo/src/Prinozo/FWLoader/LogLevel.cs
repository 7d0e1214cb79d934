namespace Prinozo.FWLoader
{
    /// <summary>
    /// Represents Log level.
    /// </summary>
    internal enum LogLevel
    {
        /// <summary>
        /// Values rise with severity, so higher numbers mean more severe messages.
        /// </summary>
        ERROR = 10,
        WARNING = 7,
        INFO = 3,
        DEBUG = 0,
    }
}

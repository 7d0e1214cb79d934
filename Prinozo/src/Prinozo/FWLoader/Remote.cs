/*
 * Holds the serial link to the machine: an ITTComm_V3 UART connection and a FwComm built on it for
 * firmware commands. Open creates both only when none exists. Close closes the link and sets both
 * to null, so the next Open builds a new pair. Each public method takes one mutex with a
 * three-second timeout; on timeout Open and Close only log, and IsMachineConnected returns false.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Syvetra;
using Syvetra.Comm;


namespace Prinozo.FWLoader
{
    class Remote
    {
        #region Constants
        private const int MutexTimeout = 3000;
        private const string LoggingName = "Remote";
        private const int IdScanTime = 1000;
        private const int WaitAfterBootloaderfound = 1000;
        #endregion

        #region Fields

        /// <summary>
        /// Serializes Open, Close and IsMachineConnected; being an unnamed Mutex, it works only
        /// within this process.
        /// </summary>
        Mutex mutex = new Mutex();
        #endregion

        #region Properties

        public ITTComm_V3 Comm { get; private set; }
        public FwComm FwComm { get; private set; }

        #endregion

        #region Connection Handling

         public Remote()
        {
            Log.LogMessage(LoggingName, "Remote instantiated.");
        }

        /// <summary>
        /// Reopens Comm if it is closed and reports whether it is open afterwards; any exception,
        /// including the one raised when Open has never run and Comm is null, yields false.
        /// </summary>
        public virtual bool IsMachineConnected(bool isLoggingEnable)
        {
            if (mutex.WaitOne(MutexTimeout))
            {
                try
                {
                    if (!Comm.IsOpen)
                    {
                        Comm.Open();
                    }
                    if (Comm.IsOpen)
                    {
                        if (isLoggingEnable)
                        {
                            Log.LogMessage(LoggingName, "Comm is open");
                        }
                        return true;
                    }
                    else
                    {
                        if (isLoggingEnable)
                        {
                            Log.LogMessage(LoggingName, "Comm not open");
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (isLoggingEnable)
                    {
                        Log.LogError(LoggingName, "Remote:IsMachineConnected-Exception", ex);
                    }
                    return false;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Log.LogError(LoggingName, "Mutex-Timeout in IsMachineConnected() occurred!");
                return false;
            }
        }

        public virtual bool IsMachineConnected()
        {
            return IsMachineConnected(true);
        }

        public void Open(string comPortName)
        {
            if (mutex.WaitOne(MutexTimeout))
            {
                Log.LogMessage(LoggingName, "Open connection to device "+comPortName+"...");
                try
                {
                    // An existing connection is kept as is, even if it was opened for a different
                    // port name.
                    if (Comm == null)
                    {
                        Comm = new TTCommUart();
                        // FwComm wraps this same Comm instance, so the two are always replaced
                        // together.
                        FwComm = new FwComm(Comm, IdScanTime, WaitAfterBootloaderfound);
                        Dictionary<string, string> config = new Dictionary<string, string>
                        {
                            { "ComPort", comPortName },
                            { "Baudrate", "9600" },
                            { "ReadTimeout", "5000" },
                            { "Handshake", "None" },
                        };
                        Comm.Open(config, false);
                        Log.LogMessage(LoggingName, "Remote opened via UART: Determined COM-Port: " + comPortName);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(LoggingName, "Remote:Open-Exception", ex);
                    // A failed open drops both objects so the next Open starts over, and the
                    // exception is then rethrown to the caller.
                    Comm = null;
                    FwComm = null;
                    throw ex;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Log.LogError(LoggingName, "Mutex-Timeout in Open() occurred!");
            }
        }

        public void Close()
        {
            if (mutex.WaitOne(MutexTimeout))
            {
                try
                {
                    // A second Close finds Comm null and only writes the log line.
                    if (Comm != null)
                    {
                        Comm.Close();
                        Comm = null;
                        FwComm = null;
                    }
                    Log.LogMessage(LoggingName, "Remote closed");
                }
                catch (Exception ex)
                {
                    Log.LogError(LoggingName, "Remote:Close-Exception", ex);
                    throw ex;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Log.LogError(LoggingName, "Mutex-Timeout in Close() occurred!");
            }
        }
        #endregion
    }
}

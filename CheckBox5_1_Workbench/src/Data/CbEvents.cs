using System;
using System.Diagnostics;
using log4net;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Writes the system-log entries that SystemEventsControl lists.
    /// </summary>
    internal static class CbEvents
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CbEvents));

        /// <summary>
        /// Stores the text as a SystemLog event of the Windows user and writes it to the log file
        /// too. A database that cannot take the entry (e.g. not yet initialised) only loses the
        /// entry; the caller's job goes on.
        /// </summary>
        public static void AddSystemLogEntry(string text, TraceLevel level)
        {
            switch (level)
            {
                case TraceLevel.Error:
                    log.Error(text);
                    break;
                case TraceLevel.Warning:
                    log.Warn(text);
                    break;
                case TraceLevel.Verbose:
                    log.Debug(text);
                    break;
                default:
                    log.Info(text);
                    break;
            }

            EventModel eventModel = new EventModel();
            eventModel.EventType = EventType.SystemLog;
            eventModel.Category = CategoryType.System;
            eventModel.Level = level;
            eventModel.Format = "{0}";
            eventModel.Username = Environment.UserName;
            eventModel.Param1 = text;

            try
            {
                DbInterface.AddEvent(eventModel);
            }
            catch (Exception ex)
            {
                log.Error("System log entry not stored in the database.", ex);
            }
        }
    }
}

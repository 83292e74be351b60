using System;
using System.Diagnostics;

namespace Brilara.Gravity
{
    /// <summary>
    /// Logger class to log errors if something went wrong
    /// Uses Windows event log
    /// </summary>
    public class cbLogger
    {

        private String programName;

        public cbLogger(String ProgramName)
        {
            programName = ProgramName;
        }

        /// <summary>
        /// logEvent
        /// </summary>
        /// <param name="Msg">messages to save</param>
        /// <param name="error">is message an error?</param>
        public void logEvent(String Msg, bool error)
        {
            // Every failure while logging is swallowed, so logging never throws to the caller.
            EventLog eventLog = new EventLog();
            EventLogEntryType type;

            if (error)
                type = EventLogEntryType.Error;
            else
                type = EventLogEntryType.Information;

            try
            {
                // Registering a source can fail without administrative rights; the entry is then
                // lost without notice.
                if (!EventLog.SourceExists(programName))
                {
                    // Sometimes, this can raise, if so, we don't care about it
                    EventLog.CreateEventSource(programName, programName);
                }
                eventLog.Source = programName;
                eventLog.Log = programName;
                eventLog.WriteEntry(Msg, type);
            }
            catch (Exception) { }
            // This sits after the catch so it runs even when writing failed.
            eventLog.Dispose();
        }
    }
}

/*
 * Writes setup log messages to a Windows event log, one entry per call, with the entry type
 * matching the method that was called.
 */
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using System.Diagnostics;

namespace evtarix.lorvovia.provisionoffice.Log
{
    public class EventViewerLogger : ISetupLogger
    {
        EventLog _log;
        public EventViewerLogger(string sourceName, string logName)
        {
            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(sourceName))
            {
                // The existence check is needed because CreateEventSource throws for a source that
                // is already registered.
                EventLog.CreateEventSource(sourceName, logName);
            }

            // Log and Source are both set before any WriteEntry call, since writing needs a
            // source.
            _log = new EventLog();
            _log.Log = logName;
            // Set the source name for writing log entries.
            _log.Source = sourceName;
        }

        public void LogError(string message)
        {
            _log.WriteEntry(message, EventLogEntryType.Error);
        }

        public void LogInfo(string message)
        {
            _log.WriteEntry(message, EventLogEntryType.Information);
        }

        public void LogWarning(string message)
        {
            _log.WriteEntry(message, EventLogEntryType.Warning);
        }
    }
}

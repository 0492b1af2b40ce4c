/*
 * Writes messages to the console and the Windows event log, unless the message contains one of
 * three filter substrings. Both methods register the event source on first use and log under a
 * fixed source and event ID. They differ only in the entry type, warning or information.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace AXLLibrary
{
    class MPF
    {
        public static void report_error(string msg)
        {
            // A message that matches any of the substrings is dropped entirely, so it is not
            // written to the console either.
            if (!(msg.Contains("GetStream") || msg.Contains("deadlocked on lock") || msg.Contains("DupCalls")))
            {
                Console.WriteLine(msg);
                string eventLog = "RALTAVIO AXL Library";
                string category = "Application";
                string thisMsg = msg;
                // Registering a new event source usually needs administrator rights.
                if (!EventLog.SourceExists(eventLog))
                {
                    EventLog.CreateEventSource(eventLog, category);
                }

                EventLog.WriteEntry(eventLog, thisMsg, EventLogEntryType.Warning, 8675);
            }
        }


        public static void report_info(string msg)
        {
            if (!(msg.Contains("GetStream") || msg.Contains("deadlocked on lock") || msg.Contains("DupCalls")))
            {
                Console.WriteLine(msg);
                string eventLog = "RALTAVIO AXL Library";
                string category = "Application";
                string thisMsg = msg;
                if (!EventLog.SourceExists(eventLog))
                {
                    EventLog.CreateEventSource(eventLog, category);
                }

                EventLog.WriteEntry(eventLog, thisMsg, EventLogEntryType.Information, 8675);
            }
        }



    }
}

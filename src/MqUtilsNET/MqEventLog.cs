/*
 * Formats log entries as a local timestamp, the level name and the message, and writes each one as
 * a single Trace line. Every public method ends in the private Write. Here the level is only
 * written out; nothing is filtered by it.
 */
using System;
using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>
    /// Writes the program's log entries through System.Diagnostics.Trace, so that the host's
    /// trace listeners decide where they go.
    /// </summary>
    public static class MqEventLog
    {
        public enum EventLogLevel
        {
            ERROR,
            WARNING,
            INFORMATION,
            VERBOSE
        }

        public static void LogInformation(string message)
        {
            // Without a level, a message is written at INFORMATION.
            LogInformation(message, EventLogLevel.INFORMATION);
        }

        public static void LogInformation(string message, EventLogLevel level)
        {
            Write(level, message);
        }

        public static void LogWarning(string message)
        {
            Write(EventLogLevel.WARNING, message);
        }

        public static void LogError(string message)
        {
            Write(EventLogLevel.ERROR, message);
        }

        public static void LogError(Exception exc)
        {
            Write(EventLogLevel.ERROR, exc.ToString());
        }

        public static void LogError(Exception exc, string message)
        {
            // The exception's full text, stack trace included, goes on the line after the message.
            Write(EventLogLevel.ERROR, message + "\n" + exc);
        }

        private static void Write(EventLogLevel level, string message)
        {
            // The level prints as its enum name, for example WARNING, between the timestamp and
            // the message.
            Trace.WriteLine(DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + " " + level + " " + message);
        }
    }
}

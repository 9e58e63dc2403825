/*
 * Keeps trace messages at four levels in memory and reports each one to listeners. Every Write
 * adds "LEVEL: message" to Lines, then raises TraceWrited with the level and the message on its
 * own. Trace holds a single process-wide RunningMode.
 */
using System;
using System.Collections.Generic;

namespace BeldeLix.Console.Traces
{
    public class TraceWriteEventArgs : EventArgs
    {
        public TraceWriteEventArgs(string level, string message)
        {
            Level = level;
            StrMessage = message;
        }

        public string Level { get; }

        public string StrMessage { get; }
    }

    /// <summary>Keeps every trace line in memory and tells the listeners of TraceWrited.</summary>
    public class MonitoredMemoryTrace
    {
        public event EventHandler<TraceWriteEventArgs> TraceWrited;

        public List<string> Lines { get; } = new List<string>();

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Error(string message) => Write("ERROR", message);
        /// <summary>
        /// The text comes from exception.ToString(), so it carries the type and stack trace; a null
        /// exception throws here.
        /// </summary>
        public void Error(Exception exception) => Write("ERROR", exception.ToString());

        private void Write(string level, string message)
        {
            // The lock covers only the Add, so handlers run after the lock is released.
            lock (Lines)
                Lines.Add(level + ": " + message);
            // With no handler attached, the line is still stored and no event is raised.
            TraceWrited?.Invoke(this, new TraceWriteEventArgs(level, message));
        }
    }

    public static class Trace
    {
        public enum RunningMode
        {
            BATCH,
            COMMAND_LINE,
            INTERACTIF
        }

        public static RunningMode RunMode { get; set; }
    }
}

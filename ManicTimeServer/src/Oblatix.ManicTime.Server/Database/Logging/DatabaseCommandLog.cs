/*
 * Queues database command log entries from any thread and writes them as JSON lines to a daily
 * rolling file on one background task. Log records nothing until Enable has been called with a
 * level other than None, and it records nothing again after the writer stops. Before queuing, Log
 * stamps each entry with the time, process and thread, and adds the stack trace at the highest
 * level.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public static class DatabaseCommandLog
    {
        /// <summary>
        /// Interlocked makes each returned index unique across threads, with the first call
        /// returning 1.
        /// </summary>
        private static int _commandIndex;
        private static readonly BlockingCollection<DatabaseCommandLogEntry> _entries = new BlockingCollection<DatabaseCommandLogEntry>();
        private static readonly int _processId = Process.GetCurrentProcess().Id;

        private static DailyRollingFile _file;

        public static DatabaseCommandLoggingLevel LoggingLevel { get; private set; }

        public static int GetNextCommandIndex()
        {
            return Interlocked.Increment(ref _commandIndex);
        }

        public static void Log(DatabaseCommandLogEntry entry)
        {
            if (LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }
            entry.Time = Clock.Now();
            entry.ProcessId = _processId;
            entry.ThreadId = Thread.CurrentThread.ManagedThreadId;
            if (LoggingLevel == DatabaseCommandLoggingLevel.CommandsAndStackTraces)
            {
                // Environment.StackTrace is captured on the calling thread, so it shows the
                // caller's path rather than the writer task's path.
                entry.StackTrace = Environment.StackTrace;
            }
            _entries.Add(entry);
        }

        public static void Enable(string filePath, DatabaseCommandLoggingLevel loggingLevel)
        {
            // Calling Enable again while logging is active throws. Calling it with None leaves
            // logging off and starts no writer.
            if (LoggingLevel != DatabaseCommandLoggingLevel.None)
            {
                throw new InvalidOperationException("Already enabled");
            }

            if (loggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }
            LoggingLevel = loggingLevel;
            _file = new DailyRollingFile(filePath);
            // A single consumer writes entries in queue order and blocks while the queue is empty.
            Task.Factory.StartNew(() =>
            {
                int errorCount = 0;
                    foreach (var entry in _entries.GetConsumingEnumerable())
                    {
                        try
                        {
                            _file.WriteLine(Serialization.Json.JsonSerializer.Serialize(entry));
                            // Only a successful write resets the count, so one good write between
                            // failures keeps the limit from being reached.
                            errorCount = 0;
                        }
                        catch (Exception e)
                        {
                            errorCount++;
                            // more than 10 consecutive errors - something is wrong, stop logging
                            if (errorCount > 10)
                            {
                                ApplicationLog.WriteError("Too many database command log errors.");
                                return;
                            }
                            ApplicationLog.WriteError(e);
                        }
                    }
                }
            ).ContinueWith(a =>
            {
                // Once the writer ends, the level returns to None, so later Log calls drop their
                // entries instead of queuing them with no consumer.
                LoggingLevel = DatabaseCommandLoggingLevel.None;
                if (a.Exception != null)
                {
                    ApplicationLog.WriteError(a.Exception);
                }
                ApplicationLog.WriteInfo("Database command log disabled");
            });
            ApplicationLog.WriteInfo("Database command log enabled ({0})", LoggingLevel);
        }
    }
}

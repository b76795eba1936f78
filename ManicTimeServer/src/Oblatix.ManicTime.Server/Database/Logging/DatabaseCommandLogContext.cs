/*
 * Times one database command and logs it as two entries that share an index. The constructor
 * queues the command text and, for an IDbCommand, its parameters. Dispose queues the elapsed time,
 * the rows affected and the error, so callers set those before disposing. When command logging is
 * off, Create returns one shared no-op context and builds no entry.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public class DatabaseCommandLogContext : IDatabaseCommandLogContext
    {
        private static readonly IDatabaseCommandLogContext NullDatabaseCommandLogContext = new NullDatabaseCommandLogContext();

        /// <summary>
        /// This counter is separate from DatabaseCommandLog's own counter. Interlocked keeps
        /// indexes unique across threads, so each start entry can be matched with its end entry.
        /// </summary>
        private static long _sequence;

        private readonly long _index;
        private readonly Stopwatch _stopwatch;
        private int _rowsAffected;
        private Exception _error;

        public static IDatabaseCommandLogContext Create(string commandType, IDbCommand command)
        {
            // The level is checked only at creation. A context created while logging was on still
            // calls Log on Dispose, and Log drops that entry if logging has stopped since.
            if (DatabaseCommandLog.LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return NullDatabaseCommandLogContext;
            }
            return new DatabaseCommandLogContext(commandType, command);
        }

        public static IDatabaseCommandLogContext Create(string commandType, string command)
        {
            if (DatabaseCommandLog.LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return NullDatabaseCommandLogContext;
            }
            return new DatabaseCommandLogContext(commandType, command);
        }

        private DatabaseCommandLogContext(string commandType, IDbCommand command)
        {
            _index = Interlocked.Increment(ref _sequence);
            _stopwatch = Stopwatch.StartNew();
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                CommandIndex = _index,
                CommandType = commandType,
                Command = command.CommandText,
                CommandParameters = command.Parameters.Cast<IDbDataParameter>()
                    .Select(a => new DatabaseCommandLogEntryParameter
                    {
                        Name = a.ParameterName,
                        Value = a.Value
                    }).ToArray(),
            });
        }

        private DatabaseCommandLogContext(string commandType, string command)
        {
            _index = Interlocked.Increment(ref _sequence);
            _stopwatch = Stopwatch.StartNew();
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                CommandIndex = _index,
                CommandType = commandType,
                Command = command,
            });
        }

        public void Dispose()
        {
            // The end entry has no command text and carries the time elapsed since construction.
            // RowsAffected is 0 and Error is null unless they were set.
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                CommandIndex = _index,
                Elapsed = _stopwatch.Elapsed,
                RowsAffected = _rowsAffected,
                Error = _error?.ToString()
            });
        }

        public void SetRowsAffected(int rowsAffected)
        {
            _rowsAffected = rowsAffected;
        }

        public void SetError(Exception error)
        {
            _error = error;
        }
    }
}

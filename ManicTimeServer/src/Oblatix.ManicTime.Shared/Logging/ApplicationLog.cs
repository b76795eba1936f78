/*
 * Appends timestamped lines to one log file, with a lock so that concurrent writers don't
 * interleave.
 */
using System.Globalization;
using System.IO;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>The server's log: one line an entry, to ManicTimeServer.log in the logs folder once <see cref="Initialize"/> has named it.</summary>
public static class ApplicationLog
{
	private static readonly object _syncRoot = new();
	private static string? _filePath;

	public static void Initialize(string logsDir)
	{
		_filePath = Path.Combine(logsDir, "ManicTimeServer.log");
	}

	public static void WriteInfo(string message)
	{
		Write("INFO", message);
	}

	public static void WriteInfo(string format, params object[] args)
	{
		Write("INFO", string.Format(CultureInfo.InvariantCulture, format, args));
	}

	public static void WriteInfo(object entry)
	{
		Write("INFO", entry.ToString()!);
	}

	public static void WriteError(string message)
	{
		Write("ERROR", message);
	}

	public static void WriteError(Exception exception)
	{
		Write("ERROR", exception.ToString());
	}

	private static void Write(string level, string message)
	{
		// Local time to milliseconds, then level and message, built outside the lock.
		string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
		lock (_syncRoot)
		{
			// Before Initialize, every entry is dropped.
			if (_filePath == null)
			{
				return;
			}

			try
			{
				// A failed write, such as to a locked file, is skipped, so logging never throws
				// IOException to its caller.
				File.AppendAllText(_filePath, line + Environment.NewLine);
			}
			catch (IOException)
			{
			}
		}
	}
}

/*
 * Adapts ILogger to the application log: each logger prefixes messages with its category, and the
 * level decides between an error entry and an info entry.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>Writes what services log through <see cref="ILogger"/> to the application log: errors as errors, the rest as information.</summary>
public class ApplicationLogLoggerProvider : ILoggerProvider
{
	public ILogger CreateLogger(string categoryName)
	{
		return new ApplicationLogLogger(categoryName);
	}

	public void Dispose()
	{
	}

	private class ApplicationLogLogger : ILogger
	{
		private readonly string _categoryName;

		public ApplicationLogLogger(string categoryName)
		{
			_categoryName = categoryName;
		}

		/// <summary>
		/// Scopes are ignored, so scope values never appear in the log.
		/// </summary>
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

		/// <summary>
		/// Every level but None is enabled here; filtering is left to the logger factory's filters.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
		{
			var message = $"{_categoryName}: {formatter(state, exception)}";
			// Error and Critical become errors with the exception text appended; lower levels are
			// written as information and their exception is left out.
			if (logLevel >= LogLevel.Error)
			{
				ApplicationLog.WriteError(exception == null ? message : message + Environment.NewLine + exception);
			}
			else
			{
				ApplicationLog.WriteInfo(message);
			}
		}
	}
}

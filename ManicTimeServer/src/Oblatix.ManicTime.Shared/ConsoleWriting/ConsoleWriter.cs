/*
 * Sends console messages to a replaceable Output and, unless ConsoleLogging.None is passed, also
 * to the application log. Error entries go to the error log; all other entries go to the info log.
 * Info and Success both write Message entries, while Error writes ErrorString entries, which the
 * plain output sends to standard error.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>Writes the server's console messages through <see cref="Output"/> (plain text, or JSON lines with <c>-f json</c>).</summary>
public static class ConsoleWriter
{
	/// <summary>
	/// Replacing Output redirects every later write; the default writes plain text to Console.Out
	/// and Console.Error.
	/// </summary>
	public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

	public static void Info(string message, ConsoleLineEnding lineEnding = ConsoleLineEnding.NewLine, ConsoleLogging logging = ConsoleLogging.Default)
	{
		Write(ConsoleWriterEntryType.Message, message, lineEnding, logging);
	}

	public static void Success(string message, ConsoleLineEnding lineEnding = ConsoleLineEnding.NewLine, ConsoleLogging logging = ConsoleLogging.Default)
	{
		Write(ConsoleWriterEntryType.Message, message, lineEnding, logging);
	}

	public static void Error(string message, ConsoleLineEnding lineEnding = ConsoleLineEnding.NewLine, ConsoleLogging logging = ConsoleLogging.Default)
	{
		Write(ConsoleWriterEntryType.ErrorString, message, lineEnding, logging);
	}

	private static void Write(ConsoleWriterEntryType entryType, string message, ConsoleLineEnding lineEnding, ConsoleLogging logging)
	{
		Output.Write(entryType, message, lineEnding);
		// The log receives the message even when the console line is left open with Continue.
		if (logging == ConsoleLogging.Default)
		{
			if (entryType == ConsoleWriterEntryType.ErrorString)
			{
				ApplicationLog.WriteError(message);
			}
			else
			{
				ApplicationLog.WriteInfo(message);
			}
		}
	}

	private class PlainConsoleWriterOutput : IConsoleWriterOutput
	{
		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
		{
			// Errors go to standard error so they can be redirected separately from normal output.
			TextWriter writer = entryType == ConsoleWriterEntryType.ErrorString ? Console.Error : Console.Out;
			if (lineEnding == ConsoleLineEnding.NewLine)
			{
				writer.WriteLine(entry);
			}
			else
			{
				writer.Write(entry);
			}
		}
	}
}

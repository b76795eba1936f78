/*
 * Writes one console entry, as a whole line or continued, to its destination.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public interface IConsoleWriterOutput
{
	void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

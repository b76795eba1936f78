/*
 * Marks a console entry as normal output or as an error.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
	Message,
	ErrorString
}

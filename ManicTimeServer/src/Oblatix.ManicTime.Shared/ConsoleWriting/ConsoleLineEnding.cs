/*
 * Whether a console write ends its line or leaves the cursor after it.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleLineEnding
{
	NewLine,
	Continue
}

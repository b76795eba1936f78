namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>Default: the console message goes to the application log too; None: to the console only.</summary>
public enum ConsoleLogging
{
	Default,
	None
}

/*
 * How much the database command log records: nothing, commands, or commands with stack traces.
 */
namespace Oblatix.ManicTime.Server.Database.Logging;

public enum DatabaseCommandLoggingLevel
{
	None,
	Commands,
	CommandsAndStackTraces
}

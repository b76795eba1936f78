namespace Oblatix.ManicTime.Shared.Diagnostics;

/// <summary>What an exception says, as shown to an administrator: its message and its type.</summary>
public record ExceptionInfo(string Message, string Type)
{
	/// <summary>Null for no exception.</summary>
	public static ExceptionInfo? Create(Exception? exception)
	{
		// Message comes from the innermost exception and Type from the outermost one.
		return exception == null ? null : new ExceptionInfo(exception.GetBaseException().Message, exception.GetType().Name);
	}
}

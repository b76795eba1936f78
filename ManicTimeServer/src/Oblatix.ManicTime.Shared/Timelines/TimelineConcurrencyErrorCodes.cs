namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The error codes of a <see cref="ConcurrencyValidationException"/> on a timeline.</summary>
public static class TimelineConcurrencyErrorCodes
{
	/// <summary>The timeline's timestamp is not the one the client read: it changed meanwhile.</summary>
	public const string InvalidTimestamp = "InvalidTimestamp";
}

namespace Oblatix.ManicTime.Shared;

public static class ExceptionExtensions
{
	/// <summary>Whether the exception is the cancellation the token asked for.</summary>
	public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken)
	{
		// Both conditions must hold. A cancellation raised while this token is not cancelled
		// returns false.
		return exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
	}
}

namespace Oblatix.ManicTime.Shared;

/// <summary>A change made against data that has changed meanwhile (answered 409 with the error code).</summary>
public class ConcurrencyValidationException : ErrorCodeException
{
	public ConcurrencyValidationException(string message, string errorCode)
		: base(message, errorCode)
	{
	}
}

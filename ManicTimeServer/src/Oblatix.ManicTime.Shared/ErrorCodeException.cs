namespace Oblatix.ManicTime.Shared;

/// <summary>A refused request whose reason the client reads from <see cref="ErrorCode"/> (answered 400 by ActionExceptionHandlingMiddleware).</summary>
public class ErrorCodeException : Exception
{
	public ErrorCodeException(string message, string? errorCode)
		: base(message)
	{
		ErrorCode = errorCode;
	}

	/// <summary>
	/// Null when the refusal carries no code.
	/// </summary>
	public string? ErrorCode { get; }
}

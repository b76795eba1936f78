namespace Oblatix.ManicTime.Shared;

/// <summary>An operation that is not allowed on the data as it is (answered 403).</summary>
public class OperationValidationException : ErrorCodeException
{
	public OperationValidationException(string message)
		: base(message, null)
	{
	}
}

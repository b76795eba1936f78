/*
 * Holds the error code that the exception middleware returns as the body of an error response.
 */
namespace Oblatix.ManicTime.Server.ExceptionHandling;

public class ErrorResponse
{
	#region Constructors

	public ErrorResponse(string errorCode)
	{
		ErrorCode = errorCode;
	}

	#endregion

	#region Other members

	public string	ErrorCode	{ get; }

	#endregion
}

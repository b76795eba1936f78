/*
 * Wraps the rest of the request pipeline and turns known exceptions thrown further down into HTTP
 * error responses, but only while the response has not started yet. It first strips reflection
 * wrapper exceptions, then matches the inner exception. Error-code exceptions get an object result
 * carrying their code. Security, validation, not-found and concurrency exceptions get their
 * message as plain text. Any other exception is rethrown, and each handled one is logged at info
 * level with the status code that was chosen.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.ExceptionHandling;

public class ActionExceptionHandlingMiddleware
{
	#region Constructors

	public ActionExceptionHandlingMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	#endregion

	#region Other members

	public async Task Invoke(HttpContext context)
	{
		try
		{
			await _next(context);
		}

		catch(Exception ex) when (!context.Response.HasStarted)
		{
			// Stays null unless an error-code exception is handled, so the log line then has no
			// code suffix.
			string? errorCodeText = null;

			switch (FindActualException(ex))
			{
				case ErrorCodeException errorCodeException:
					{
						switch (errorCodeException)
						{
							case OperationValidationException:
								context.Response.StatusCode = StatusCodes.Status403Forbidden;

								break;

							case ConcurrencyValidationException:
								context.Response.StatusCode = StatusCodes.Status409Conflict;

								break;

							default:
								context.Response.StatusCode = StatusCodes.Status400BadRequest;

								break;
						}

						// The status code is set either way, but a body is written only when the
						// exception message is non-empty.
						if (!string.IsNullOrEmpty(ex.Message))
						{
							await context.WriteResultAsync(
								new ObjectResult(
									new ErrorResponse(errorCodeException.ErrorCode)));
						}

						// For example, a code "X" gives the log suffix " (X)".
						errorCodeText = $" ({errorCodeException.ErrorCode})";

						break;

					}

				case System.Security.SecurityException securityException:
					{
						await WriteContentResultAsync(
							context,
							securityException.Message,
							StatusCodes.Status403Forbidden);

						break;
					}

				case ValidationException validationException:
					{
						await WriteContentResultAsync(
							context,
							validationException.Message,
							StatusCodes.Status400BadRequest);

						break;
					}

				case NotFoundException notFoundException:
					{
						await WriteContentResultAsync(
							context,
							notFoundException.Message,
							StatusCodes.Status404NotFound);

						break;
					}

				case Shared.ConcurrencyException concurrencyException:
					{
						await WriteContentResultAsync(
							context,
							concurrencyException.Message,
							StatusCodes.Status409Conflict);

						break;
					}

				default:
					{
						// Rethrows with the original stack, and the info log below is skipped.
						throw;
					}
			}

			ApplicationLog.WriteInfo(
				$"Error status code {context.Response.StatusCode} response returned for exception '{ex.GetType().Name}'{errorCodeText}: {ex.Message}");
		}
	}

	private Exception FindActualException(Exception ex)
	{
		Exception	innerException = ex;

		// Nested wrappers are peeled in turn, so a TargetInvocationException inside another one
		// around X yields X.
		while (innerException is TargetInvocationException)
		{
			innerException = innerException.InnerException!;
		}

		// A wrapper with no inner exception leaves null here, so the original exception is
		// returned instead.
		return innerException ?? ex;
	}

	private Task WriteContentResultAsync(HttpContext context, string content, int statusCode)
	{
		return context.WriteResultAsync(
			new ContentResult
			{
				Content = content,
				ContentType = "text/plain",
				StatusCode = statusCode
			});
	}

	#endregion

	#region Private Fields

	private readonly	RequestDelegate	_next;

	#endregion
}

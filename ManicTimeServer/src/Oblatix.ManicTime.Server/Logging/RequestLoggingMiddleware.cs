using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>Writes every request to the application log: method, path, status code, time taken and client address.</summary>
public class RequestLoggingMiddleware
{
	private readonly RequestDelegate _next;

	public RequestLoggingMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		var stopwatch = Stopwatch.StartNew();
		// Stays true when the rest of the pipeline throws. The log line then says "failed" instead
		// of a status code, and the exception still propagates.
		bool failed = true;
		try
		{
			await _next(context);
			failed = false;
		}
		finally
		{
			// Written in the finally block, so it covers both outcomes; the status code is read
			// only after the pipeline has finished.
			ApplicationLog.WriteInfo(
				$"Request {context.Request.Method} {context.Request.PathBase}{context.Request.Path} {(failed ? "failed" : context.Response.StatusCode.ToString())} {stopwatch.ElapsedMilliseconds} ms {context.Connection.RemoteIpAddress}");
		}
	}
}

/*
 * Compares the client's minimum server version header with this server's version. When the server
 * is older, it stops the pipeline with a plain-text 400; otherwise it passes the request on.
 */
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ServerVersioning;

/// <summary>
/// Refuses (400) a request whose client needs a newer server: its <see cref="HeaderName"/> header names a version above
/// this server's.
/// </summary>
public class MinServerVersionCheckMiddleware
{
	public const string HeaderName = "ManicTime-MinServerVersion";

	private readonly RequestDelegate _next;

	public MinServerVersionCheckMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		// A missing or unparsable header fails TryParse, so the request passes; e.g. header 2.1
		// against server 2.0.5 is refused, while 2.0 passes.
		if (Version.TryParse(context.Request.Headers[HeaderName], out Version? minServerVersion)
			&& minServerVersion > SystemInfo.Current.ApplicationVersion)
		{
			string message = $"Server version {SystemInfo.Current.ApplicationVersionString} is lower than the version {minServerVersion} the client needs.";
			ApplicationLog.WriteInfo(message);
			context.Response.StatusCode = StatusCodes.Status400BadRequest;
			context.Response.ContentType = "text/plain";
			await context.Response.WriteAsync(message, context.RequestAborted);
			// Returning without calling _next ends the pipeline here.
			return;
		}

		await _next(context);
	}
}

/*
 * Wraps the rest of the pipeline in a new profiler task named after the HTTP method, e.g. "Request
 * GET".
 */
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Profiling;

/// <summary>Profiles each request as a task of its own.</summary>
public class RequestProfilerMiddleware
{
	private readonly RequestDelegate _next;

	public RequestProfilerMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		using (Profiler.NewTask("Request " + context.Request.Method))
		{
			await _next(context);
		}
	}
}

/*
 * Wraps the rest of the request pipeline. Exceptions raised after the client aborted are logged as
 * information and swallowed. All other exceptions are logged as errors and rethrown to outer
 * middleware.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Hosting
{
	public class RequestExceptionLoggingMiddleware
	{
		private readonly RequestDelegate _next;
		private readonly ILogger _logger;

		public RequestExceptionLoggingMiddleware(RequestDelegate next, ILogger<RequestExceptionLoggingMiddleware> logger)
		{
			_next = next;
			_logger = logger;
		}

		public async Task Invoke(HttpContext context)
		{
			try
			{
				await _next.Invoke(context);
			}
			catch (Exception ex) when (context.RequestAborted.IsCancellationRequested)
			{
				_logger.LogInformation($"Request canceled: {ex}");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error executing request");
				throw;
			}
		}
	}
}

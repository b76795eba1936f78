using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ServerVersioning;

/// <summary>Tells the client the server's version in the <see cref="HeaderName"/> response header.</summary>
public class AddServerVersionMiddleware
{
	public const string HeaderName = "ManicTime-ServerVersion";

	private readonly RequestDelegate _next;

	public AddServerVersionMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public Task Invoke(HttpContext context)
	{
		// The header is set before the rest of the pipeline runs, because headers cannot change
		// once the response has started.
		context.Response.Headers[HeaderName] = SystemInfo.Current.ApplicationVersionString;
		return _next(context);
	}
}

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server;

public static class HttpContextExtensions
{
	/// <summary>Writes an MVC result (content negotiation and formatters included) outside a controller, e.g. from a middleware.</summary>
	public static Task WriteResultAsync(this HttpContext context, IActionResult result)
	{
		// The route data is whatever routing has matched so far; the empty descriptor carries no
		// action metadata.
		return result.ExecuteResultAsync(new ActionContext(context, context.GetRouteData(), new ActionDescriptor()));
	}
}

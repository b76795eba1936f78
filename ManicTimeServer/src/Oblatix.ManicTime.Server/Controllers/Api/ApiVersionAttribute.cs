/*
 * Restricts an action to one API version while MVC selects actions. A request that sends a
 * ManicTime Content-Type but accepts no ManicTime type is matched on the version of its
 * Content-Type; any other request matches when one of its Accept media types has that version.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Oblatix.ManicTime.Shared.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>The action answers requests that accept the ManicTime media type of API version <see cref="Version"/> (application/vnd.manictime.v{version}+json).</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ApiVersionAttribute : Attribute, IActionConstraint
{
	public ApiVersionAttribute(int version)
	{
		Version = version;
	}

	public int Version { get; }

	public int Order => 0;

	public bool Accept(ActionConstraintContext context)
	{
		HttpRequest request = context.RouteContext.HttpContext.Request;
		string? selected = ContentFormatSelectorMiddleware.SelectMediaType(request);
		return selected != null
			? ParsedMediaType.Parse(selected).Version == Version
			: request.GetTypedHeaders().Accept.Any(a => a.MediaType.HasValue && ParsedMediaType.Parse(a.MediaType.Value).Version == Version);
	}
}

using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// Answers GET /api with the API home document: the server version and the absolute links to the API's entry points
/// (the ones of <c>Links.Uris</c>), in the ManicTime media type the client accepts, else as application/json.
/// </summary>
public class ApiHomeMiddleware
{
	private readonly RequestDelegate _next;

	public ApiHomeMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		HttpRequest request = context.Request;
		// Only GET /api and GET /api/ are answered here; every other request goes on down the
		// pipeline.
		if (!HttpMethods.IsGet(request.Method) || (request.Path != "/api" && request.Path != "/api/"))
		{
			await _next(context);
			return;
		}

		// Built from the request's scheme, host and PathBase, so the links hold when the app runs
		// under a sub-path.
		string apiUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/api/";
		var home = new
		{
			ServerVersion = SystemInfo.Current.ApplicationVersionString,
			Links = new Dictionary<string, string>
			{
				["home"] = apiUrl,
				["token"] = apiUrl + "token",
				["timelines"] = apiUrl + "timelines",
				["screenshots"] = apiUrl + "screenshots",
				["tagCombinationList"] = apiUrl + "tagcombinationlist",
				["clientState"] = apiUrl + "clientState",
				["clientSettings"] = apiUrl + "clientSettings"
			}
		};

		// Sends back the first ManicTime type the client accepts, so a v3 client gets v3. When no
		// such type is accepted, the answer is application/json.
		context.Response.ContentType = request.GetTypedHeaders().Accept
			.Select(a => a.MediaType.Value)
			.FirstOrDefault(a => a != null && a.StartsWith(ApiHelper.ManicTimeMediaTypePrefix, StringComparison.OrdinalIgnoreCase))
			?? "application/json";
		await context.Response.WriteAsync(JsonConvert.SerializeObject(home, JsonSettings.Default), context.RequestAborted);
	}
}

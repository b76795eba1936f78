/*
 * Runs on each request before the next middleware and copies the client's environment headers into
 * RequestStore.
 */
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ClientEnvironmentHandling;

/// <summary>
/// Puts the environment a desktop client sends in its headers (<see cref="EnvironmentIdHeader"/>,
/// <see cref="DeviceSystemNameHeader"/>, <see cref="OperatingSystemNameHeader"/>) into <see cref="RequestStore.Environment"/>.
/// </summary>
public class ExtractEnvironmentMiddleware
{
	public const string EnvironmentIdHeader = "ManicTime-Env-EnvironmentId";
	public const string DeviceSystemNameHeader = "ManicTime-Env-DeviceSystemName";
	public const string OperatingSystemNameHeader = "ManicTime-Env-OperatingSystemName";

	private readonly RequestDelegate _next;

	public ExtractEnvironmentMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public Task Invoke(HttpContext context, RequestStore requestStore)
	{
		IHeaderDictionary headers = context.Request.Headers;
		string? environmentId = headers[EnvironmentIdHeader];
		// Without an environment id nothing is set, and the device and operating system names are
		// ignored even when they are sent.
		if (!string.IsNullOrEmpty(environmentId))
		{
			requestStore.Environment = new SystemEnvironment(
				environmentId,
				headers[DeviceSystemNameHeader],
				headers[OperatingSystemNameHeader]);
		}

		// The request goes on whether or not the headers were present.
		return _next(context);
	}
}

using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;

namespace Oblatix.ManicTime.Server.Hosting;

public static class ReverseProxyExtensions
{
	/// <summary>
	/// Behind a reverse proxy: the client address, scheme and host are taken from the X-Forwarded-For/-Proto/-Host headers
	/// of requests that come from one of <paramref name="addresses"/> (IP addresses) or <paramref name="networks"/>
	/// (CIDR, e.g. "10.0.0.0/8"), besides the loopback address. With neither configured the headers are ignored.
	/// </summary>
	public static IApplicationBuilder UseReverseProxy(this IApplicationBuilder app, string[]? addresses, string[]? networks)
	{
		// Without a configured proxy the middleware is not added, so X-Forwarded-* headers from
		// any client leave the connection values unchanged.
		if ((addresses == null || addresses.Length == 0) && (networks == null || networks.Length == 0))
		{
			return app;
		}

		var options = new ForwardedHeadersOptions
		{
			ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto | ForwardedHeaders.XForwardedHost
		};

		foreach (string address in addresses ?? Array.Empty<string>())
		{
			// A malformed entry throws FormatException and stops startup.
			options.KnownProxies.Add(IPAddress.Parse(address.Trim()));
		}

		foreach (string network in networks ?? Array.Empty<string>())
		{
			// A malformed CIDR entry throws as well and stops startup.
			options.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(network.Trim()));
		}

		// With the default forward limit of one, only the last entry of each forwarded header is
		// applied.
		return app.UseForwardedHeaders(options);
	}
}

using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

public static class HttpRequestExtensions
{
	/// <summary>The absolute URL of <paramref name="path"/> (from the server's root) as this request reaches the server.</summary>
	public static string GetAbsoluteUrl(this HttpRequest request, string path)
	{
		return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
	}

	/// <summary>
	/// The absolute URLs of <paramref name="path"/> at every address the server may be reached at: the one of this request,
	/// then the configured host, or, when it listens on every address ("+", "*"), the machine name and its IPv4 addresses.
	/// </summary>
	public static string[] GetPossibleUrls(this HttpRequest request, WebHostConfiguration configuration, string path)
	{
		// Every interface is included, whatever its state, but only IPv4 addresses.
		var hosts = configuration.HostName is "+" or "*"
			? new[] { Environment.MachineName.ToLowerInvariant() }.Concat(NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(a => a.GetIPProperties().UnicastAddresses)
				.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
				.Select(a => a.Address.ToString()))
			: new[] { configuration.HostName };

		var virtualDir = configuration.VirtualDir.Length == 0 ? "" : "/" + configuration.VirtualDir;
		// Distinct ignores case and keeps the first occurrence, so the request's own URL stays
		// first.
		return new[] { request.GetAbsoluteUrl(path) }
			.Concat(hosts.Select(host => $"{configuration.Protocol}://{host}:{configuration.PortNumber}{virtualDir}{path}"))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}
}

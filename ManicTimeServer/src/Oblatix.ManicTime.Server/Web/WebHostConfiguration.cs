/*
 * Holds the listen settings and stores the virtual directory without leading or trailing slashes.
 */
namespace Oblatix.ManicTime.Server.Web;

/// <summary>Where the server listens: <c>protocol://hostName:portNumber/virtualDir</c>; host "+" or "*" is every address.</summary>
public class WebHostConfiguration
{
	public WebHostConfiguration(string protocol, string hostName, int portNumber, string virtualDir)
	{
		Protocol = protocol;
		HostName = hostName;
		PortNumber = portNumber;
		VirtualDir = virtualDir.Trim('/');
	}

	public string Protocol { get; }
	public string HostName { get; }
	public int PortNumber { get; }
	public string VirtualDir { get; }

	public string Url => $"{Protocol}://{HostName}:{PortNumber}/{VirtualDir}";

	public string ListenUrl => $"{Protocol}://{(HostName is "+" or "*" ? "0.0.0.0" : HostName)}:{PortNumber}";
}

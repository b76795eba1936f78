/*
 * Hosts the web server: Initialize builds the host from a startup class and configuration files,
 * and must run before StartAsync.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
	void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles) where TStartup : class;

	Task StartAsync(CancellationToken cancellationToken);

	void Stop();
}

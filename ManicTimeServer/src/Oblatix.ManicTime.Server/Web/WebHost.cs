/*
 * Builds and runs the server's ASP.NET Core host. Initialize hands the container and extra
 * controller assemblies to Startup through static members, then builds a Kestrel host on the
 * configured listen URL, with JSON configuration files and logging into the application log.
 * StartAsync needs Initialize first. Stop waits up to ten seconds for shutdown, and Dispose
 * releases the host.
 */
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The ASP.NET Core host on Kestrel, listening where <see cref="WebHostConfiguration"/> says, with the container of the server.</summary>
public class WebHost : IWebHost, IDisposable
{
	private readonly WebHostConfiguration _configuration;
	private readonly IContainer _container;
	private Microsoft.AspNetCore.Hosting.IWebHost? _host;

	public WebHost(WebHostConfiguration configuration, IContainer container)
	{
		_configuration = configuration;
		_container = container;
	}

	public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles) where TStartup : class
	{
		using (Profiler.Task("WebHost.Initialize"))
		{
			// These are set before the host is built, because UseStartup has the host create the
			// startup instance itself.
			Startup.Container = _container;
			Startup.ApplicationParts.AddRange(additionalControllerAssemblies);

#pragma warning disable ASPDEPR004, ASPDEPR008
			_host = new WebHostBuilder()
				.UseKestrel(a => a.AddServerHeader = false)
				.UseContentRoot(Shared.Paths.ApplicationDir)
				.UseUrls(_configuration.ListenUrl)
				.ConfigureAppConfiguration(a =>
				{
					foreach (var file in configurationFiles)
					{
						// A configuration file that does not exist is skipped, since each one is
						// optional.
						a.AddJsonFile(file, optional: true);
					}
				})
				.ConfigureLogging(a => a.AddFilter("Microsoft", LogLevel.Warning).AddProvider(new Logging.ApplicationLogLoggerProvider()))
				.UseStartup<TStartup>()
				.Build();
#pragma warning restore ASPDEPR004, ASPDEPR008
		}
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		return _host!.StartAsync(cancellationToken);
	}

	public void Stop()
	{
		_host?.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
	}

	public void Dispose()
	{
		_host?.Dispose();
		_host = null;
	}
}

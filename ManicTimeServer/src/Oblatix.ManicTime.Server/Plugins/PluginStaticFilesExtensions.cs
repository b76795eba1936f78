using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Plugins;

/// <summary>
/// Registers static file serving for plug-in web files; the "/plugins" path prefix comes from the
/// caller's mapping.
/// </summary>
public static class PluginStaticFilesExtensions
{
	/// <summary>The folder of the plugins' web files, "Plugins" in the application folder.</summary>
	public static string PluginsDir => Path.Combine(Paths.ApplicationDir, "Plugins");

	/// <summary>Serves the files in <see cref="PluginsDir"/> (mapped under /plugins by the caller), when the folder exists.</summary>
	public static IApplicationBuilder UsePluginStaticFiles(this IApplicationBuilder app)
	{
		// Checked once, while the pipeline is built. A folder created later is not served until
		// restart. PhysicalFileProvider throws on a missing directory, which this check avoids.
		if (Directory.Exists(PluginsDir))
		{
			app.UseStaticFiles(new StaticFileOptions
			{
				FileProvider = new PhysicalFileProvider(PluginsDir)
			});
		}

		return app;
	}
}

using Microsoft.AspNetCore.Builder;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.PathBaseHandling;

public static class PathBaseHandlingExtensions
{
	/// <summary>Serves the server under the virtual directory "web.host.virtualDir": its prefix is taken off the path into the path base.</summary>
	public static IApplicationBuilder UsePathBaseHandling(this IApplicationBuilder app, IGlobalAppSettingsSnapshot settings)
	{
		// Slashes are trimmed, so "/app/", "app" and "app/" all give path base "/app". A missing
		// or empty setting leaves paths untouched.
		string virtualDir = (settings.Get<string?>("web.host.virtualDir") ?? "").Trim('/');
		if (virtualDir.Length > 0)
		{
			app.UsePathBase("/" + virtualDir);
		}

		return app;
	}
}

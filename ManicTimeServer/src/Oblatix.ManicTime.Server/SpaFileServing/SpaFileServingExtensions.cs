using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.ManicTime.Server.SpaFileServing;

public static class SpaFileServingExtensions
{
	/// <summary>
	/// Answers every request no one else took with the SPA's index.html from <paramref name="spaRootPath"/>, never cached,
	/// its &lt;base href&gt; set to the request's path base (see <see cref="SpaDefaultPageFileProvider"/>).
	/// </summary>
	public static void ConfigureSpaFileServing(this SpaOptions options, IHttpContextAccessor httpContextAccessor, string spaRootPath)
	{
		options.DefaultPage = "/index.html";
		// No-cache makes the browser revalidate index.html on every visit, so a copy whose base
		// href was set for one request's path base is not reused as is.
		options.DefaultPageStaticFileOptions = new StaticFileOptions
		{
			FileProvider = new SpaDefaultPageFileProvider(new PhysicalFileProvider(spaRootPath), httpContextAccessor, options.DefaultPage),
			OnPrepareResponse = a => a.Context.Response.Headers.CacheControl = "no-cache"
		};
	}
}

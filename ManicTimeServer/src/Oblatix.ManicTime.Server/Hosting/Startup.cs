/*
 * Configures the web host in two phases. ConfigureServices registers MVC with Newtonsoft JSON, SPA
 * static files, compression and one of two authentication setups. It then merges those
 * registrations into the shared static Autofac Container and returns that container as the service
 * provider, so Container must be assigned before it runs. Configure builds the request pipeline,
 * whose order matters. Logging, path and proxy handling come first, then static files,
 * authentication, user resolution and per-request middleware, exception mapping just before the
 * controllers, and last plugin files and the SPA fallback.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Authentication.OAuth;
using Oblatix.ManicTime.Server.ClientEnvironmentHandling;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.CacheHandling;
using Oblatix.ManicTime.Server.Controllers;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Demo;
using Oblatix.ManicTime.Server.ErrorStatusCodePage;
using Oblatix.ManicTime.Server.ExceptionHandling;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.PathBaseHandling;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Profiling;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.ServerVersioning;
using Oblatix.ManicTime.Server.SpaFileServing;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Time.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Hosting;

public class Startup
{
	#region Public Fields

	public static IContainer Container { get; set; } = null!;

	#endregion

	#region Constructors

	public Startup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
	{
		_configuration = configuration;
		_webHostEnvironment = webHostEnvironment;
	}

	#endregion

	#region Other members

	public IServiceProvider ConfigureServices(IServiceCollection services)
	{
		services.AddAppInsights(_configuration);

		// Registers the framework's default client factory only when the container has none of its
		// own.
		if (!Container.IsRegistered<IHttpClientFactory>())
		{
			services.AddHttpClient();
		}

		IMvcBuilder mvcService = services.AddControllersWithViews()
			.AddNewtonsoftJson(a =>
			{
				// Null properties are left out of output, and DateParseHandling.None keeps
				// date-like strings as strings instead of turning them into DateTime values.
				a.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
				a.SerializerSettings.DateParseHandling = DateParseHandling.None;

				// Assigning a new array replaces any converters already present, so only these
				// three are used.
				a.SerializerSettings.Converters = new JsonConverter[]
				{
					new EntityValuesConverter(),
					new DateOnlyNewtonsoftJsonConverter(),
					new TimeOnlyNewtonsoftJsonConverter()
				};
			})
			.AddMvcOptions(a =>
			{
				// First() throws if the formatter is absent; it is present here because of the
				// AddNewtonsoftJson call above.
				NewtonsoftJsonInputFormatter newtonsoftJsonInputFormatter =
					a.InputFormatters.OfType<NewtonsoftJsonInputFormatter>().First();

				// Adds the vendor media types so request and response bodies with these content
				// types go through the Newtonsoft formatters.
				newtonsoftJsonInputFormatter.SupportedMediaTypes
					.Add("application/vnd.manictime.v2+json");

				newtonsoftJsonInputFormatter.SupportedMediaTypes
					.Add("application/vnd.manictime.v3+json");

				NewtonsoftJsonOutputFormatter newtonsoftJsonOutputFormatter =
					a.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();

				newtonsoftJsonOutputFormatter.SupportedMediaTypes
					.Add("application/vnd.manictime.v2+json");

				newtonsoftJsonOutputFormatter.SupportedMediaTypes
					.Add("application/vnd.manictime.v3+json");

				a.Filters.Add(new ActionProfilerFilter());
				a.Filters.Add(new ControllerAuthorizationFilter());
			});

		// Controllers are discovered only in assemblies that were added to ApplicationParts before
		// this runs.
		ApplicationParts.Each(a => mvcService.AddApplicationPart(a));

		services.Configure<RazorViewEngineOptions>(a =>
		{
			// With the defaults cleared, views are looked up only as /Views/{name}.cshtml.
			a.ViewLocationFormats.Clear();
			a.ViewLocationFormats.Add("/Views/{0}.cshtml");
		});

		services.AddResponseCompression(a => { a.EnableForHttps = true; });

		services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

		// Kept in a field because Configure uses it again for SPA file serving.
		_spaRootPath = Path.Combine(Paths.ApplicationDir, "ClientApp", "dist");

		services.AddSpaStaticFiles(a =>
		{
			a.RootPath = _spaRootPath;

			ApplicationLog.WriteInfo($"SPA root path set: {a.RootPath}");
		});

		IGlobalAppSettingsSnapshot appSettings = Container.Resolve<IGlobalAppSettingsSnapshot>();

		// Only the value "ManicTime" selects cookie and token authentication; any other value
		// falls back to Windows authentication.
		switch (appSettings.AuthenticationType())
		{
			case "ManicTime":
				{
					// The lambda defers resolving the CookieValidator until the cookie options are
					// built.
					services.AddManicTimeAuthentication(() => Container.Resolve<CookieValidator>());

					break;
				}

			default:
				{
					services.AddWindowsAuthentication();

					break;
				}
		}

		// The collected registrations are merged into the existing Container, and the returned
		// provider makes the host resolve from that same container.
		var containerBuilder = new ContainerBuilder();

		containerBuilder.Populate(services);
		containerBuilder.UpdateContainer(Container);

		return new AutofacServiceProvider(Container);
	}

	public void Configure(
		IApplicationBuilder app,
		IWebHostEnvironment env,
		GlobalAppSettings globalAppSettings,
		IHttpContextAccessor httpContextAccessor)
	{
		app.ConfigureAppInsights();
		// The logging middleware goes first so it wraps every later stage.
		app.UseMiddleware<RequestLoggingMiddleware>();

		app.UseMiddleware<RequestExceptionLoggingMiddleware>();

		IGlobalAppSettingsSnapshot settings = globalAppSettings.GetSnapshot();

		// Path base and reverse-proxy handling run before any later middleware reads the request
		// path or client address.
		app.UsePathBaseHandling(settings);

		app.UseReverseProxy(settings.Get<string[]>("web.reverseProxy.addresses"),
			settings.Get<string[]>("web.reverseProxy.networks"));

		app.UseMiddleware<RequestProfilerMiddleware>();
		app.UseResponseCompression();
		app.UseMiddleware<ErrorStatusCodePageMiddleware>();

		// The developer exception page is used only for requests that IsJavascriptRequest does not
		// match.
		if (env.IsDevelopment())
		{
			app.UseWhen(
				a => !a.Request.IsJavascriptRequest(),
				a => a.UseDeveloperExceptionPage());
		}

		app.UseStaticFiles(new StaticFileOptions
		{
			OnPrepareResponse = a =>
			{
				ResponseHeaders responseHeaders = a.Context.Response.GetTypedHeaders();

				// Static files are sent with a one-year max-age.
				responseHeaders.CacheControl =
					new CacheControlHeaderValue
					{
						MaxAge = TimeSpan.FromDays(365)
					};
			}
		});

		// In development, SPA files come from the dev server proxy further below instead.
		if (!env.IsDevelopment())
		{
			app.UseSpaStaticFiles();
		}

		app.UseMiddleware<RequestDecompressionMiddleware>();

		// The token endpoint at /api/token exists only for API requests under ManicTime
		// authentication; demo mode needs that authentication, so startup throws without it.
		if (settings.ManicTimeAuthenticationEnabled())
		{
			app.UseWhen(a => a.Request.IsApiRequest(),
				a =>
				{
					a.UseMiddleware<RopcgMiddleware>(
						Options.Create(
							new RopcgOptions
							{
								TokenPath = "/api/token"
							}));

					a.UseMiddleware<RopcgResponseMiddleware>();
				});
		}

		else if (settings.DemoEnabled())
		{
			throw new Exception("Could not start in Demo mode. ManicTime authentication disabled.");
		}

		app.UseMiddleware<ApiHomeMiddleware>();

		// Routing must come before authentication and authorization so that endpoint metadata is
		// available to them.
		app.UseRouting();
		app.UseAuthentication();
		app.UseAuthorization();

		// In demo mode, non-API requests go through DemoUserMiddleware and API requests through
		// UserMiddleware. In every other mode, all requests use UserMiddleware.
		if (settings.ManicTimeAuthenticationEnabled())
		{
			if (!settings.DemoEnabled())
			{
				app.UseMiddleware<UserMiddleware>();
			}

			else
			{
				app.UseWhen(a => !a.Request.IsApiRequest(),
					a => a.UseMiddleware<DemoUserMiddleware>());

				app.UseWhen(a => a.Request.IsApiRequest(),
					a => a.UseMiddleware<UserMiddleware>());
			}
		}

		else
		{
			app.UseMiddleware<UserMiddleware>();
		}

		app.UseMiddleware<SettingsScopeMiddleware>();
		app.UseMiddleware<RequestThrottlingMiddleware>();
		app.UseMiddleware<MultitenancyMiddleware>();
		app.UseMiddleware<MinServerVersionCheckMiddleware>();
		app.UseMiddleware<ContentFormatSelectorMiddleware>();
		app.UseMiddleware<AddServerVersionMiddleware>();
		app.UseMiddleware<AddClientSettingsEtagMiddleware>();
		app.UseMiddleware<ExtractEnvironmentMiddleware>();
		// Placed late, so it sees only exceptions from CacheControlMiddleware and the endpoints;
		// exceptions from earlier stages bypass it.
		app.UseMiddleware<ActionExceptionHandlingMiddleware>();
		app.UseMiddleware<CacheControlMiddleware>();

		app.UseEndpoints(a =>
		{
			a.MapControllers();
		});

		// Requests under /plugins that no controller matched are served from plugin static files.
		app.Map("/plugins", a =>
		{
			a.UsePluginStaticFiles();
		});

		// UseSpa ends the pipeline, so any request still unhandled gets the SPA, which is proxied
		// to localhost:4200 in development.
		app.UseSpa(a =>
		{
			if (env.IsDevelopment())
			{
				a.UseProxyToSpaDevelopmentServer("http://localhost:4200");
			}

			else
			{
				a.Options.ConfigureSpaFileServing(httpContextAccessor, _spaRootPath);
			}
		});
	}

	#endregion

	#region Private Fields

	private readonly	IConfiguration _configuration;
	private readonly	IWebHostEnvironment _webHostEnvironment;
	private string		_spaRootPath = null!;

	#endregion

	#region Public Properties

	/// <summary>
	/// Static so that code outside the class can add assemblies before ConfigureServices reads the
	/// list.
	/// </summary>
	public static	List<Assembly>	ApplicationParts	{ get; } = new List<Assembly>();

	#endregion
}

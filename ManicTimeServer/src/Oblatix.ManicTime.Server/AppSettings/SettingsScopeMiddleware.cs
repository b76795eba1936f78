/*
 * Middleware that sets the settings scopes for each request before the rest of the pipeline runs
 * and clears them when the request finishes.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.AppSettings
{
	public class SettingsScopeMiddleware
	{
		private readonly RequestDelegate _next;

		public SettingsScopeMiddleware(RequestDelegate next)
		{
			_next = next;
		}

		public async Task Invoke(HttpContext context, RequestStore requestStore, ServerSettingsScopesAccessor scopeAccessor)
		{
			// An anonymous request gets only the global scopes. A signed-in user gets the global
			// scope plus a "User" scope keyed by their UserId.
			scopeAccessor.Scopes = requestStore.User == null
				? SettingsScope.GlobalScopes
				: new[]
				  {
					  SettingsScope.Global,
					  new SettingsScope("User", requestStore.User.UserId.ToString()),
				  };

			try
			{
				await _next(context);
			}
			finally
			{
				// Clearing in finally runs even when the pipeline throws, so work that outlives
				// the request cannot read its scopes.
				scopeAccessor.Scopes = null;
			}
		}
	}
}

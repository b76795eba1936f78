/*
 * Runs every request as the first user in the user cache. For non-API requests it reuses the
 * cookie principal or signs in a new one, then records whether that principal carries the demo
 * admin claim. For all requests it sets the demo role from a header and sets the request user. The
 * request store is filled before the rest of the pipeline runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Demo
{
    public class DemoUserMiddleware
    {
        private readonly RequestDelegate _next;

        public DemoUserMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, RequestStore requestStore, UserCache userCache, GlobalAppSettings appSettings)
        {
            await SetDemoRequestStore(context, requestStore, userCache, appSettings);
            await _next.Invoke(context);
        }

        private async Task SetDemoRequestStore(HttpContext context, RequestStore requestStore, UserCache userCache,
            GlobalAppSettings appSettings)
        {
            // The request user is always the first cached user, whatever principal the cookie
            // holds. An empty cache makes every request throw.
            var user = userCache.Users.FirstOrDefault();
            if (user == null)
            {
                throw new System.InvalidOperationException("No users found on server.");
            }
            // API requests skip the cookie handling, so IsDemoAdmin is not assigned for them here.
            if (!context.Request.IsApiRequest())
            {
                var authenticationResult = await context.AuthenticateAsync(ServerAuthenticationSchemes.Cookies);
                ClaimsPrincipal demoPrincipal;
                // An existing cookie is reused as it is, so adding demoAdminKey to later requests
                // changes nothing until that cookie expires or is removed.
                if (authenticationResult.Succeeded)
                {
                    demoPrincipal = authenticationResult.Principal;
                }
                else
                {
                    demoPrincipal = CreateDemoUserPrincipal(context, appSettings, user);
                    // The cookie is not persistent and expires 24 hours after sign-in.
                    await context.SignInAsync(ServerAuthenticationSchemes.Cookies, demoPrincipal, new AuthenticationProperties
                    {
                        IsPersistent = false,
                        ExpiresUtc = System.DateTimeOffset.UtcNow.Add(System.TimeSpan.FromHours(24))
                    });
                }
                requestStore.IsDemoAdmin = demoPrincipal?.Claims.FirstOrDefault(a => a.Type == "isDemoAdmin")?.Value == "1";
            }

            // A missing header gives null and falls back to the Administrator role id. A value
            // such as 3 becomes role 3, while a non-numeric value makes Convert.ToInt32 throw.
            var demoUserRole = (string)context.Request.Headers["DemoUserRole"];
            requestStore.DemoUserRole = demoUserRole != null ? System.Convert.ToInt32(demoUserRole) : ServerRole.Administrator.ServerRoleId;
            requestStore.User = user;
        }

        private ClaimsPrincipal CreateDemoUserPrincipal(HttpContext context, GlobalAppSettings appSettings, ServerUser user)
        {
            return new ClaimsPrincipal(new ClaimsIdentity(GetClaims(), "Cookie"));

            IEnumerable<Claim> GetClaims()
            {
                yield return new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                    user.UserKey);
                yield return new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
                    user.DisplayName);
                yield return new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/hash",
                    user.CookieSecret.ToBase64());
                // The admin claim is added only when the query value equals the demo.adminKey
                // setting, read from a fresh snapshot.
                if (context.Request.Query.ContainsKey("demoAdminKey"))
                {
                    if (context.Request.Query["demoAdminKey"] == appSettings.GetSnapshot().Get<string>("demo.adminKey"))
                    {
                        yield return new Claim("isDemoAdmin", "1");
                    }
                }
            }
        }
    }
}

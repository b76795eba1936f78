/*
 * Wraps the rest of the request pipeline in a tenant scope for the signed-in user, who is read
 * from the request store.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.Multitenancy;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Multitenancy;

public class MultitenancyMiddleware
{
    private readonly RequestDelegate _next;
    private readonly TenantScopeFactory _tenantScopeFactory;

    public MultitenancyMiddleware(RequestDelegate next, TenantScopeFactory tenantScopeFactory)
    {
        _next = next;
        _tenantScopeFactory = tenantScopeFactory;
    }

    public async Task Invoke(HttpContext context, RequestStore requestStore)
    {
        // A null resource is legal in a using statement, so a request with no user runs without
        // any scope.
        using (requestStore.User == null ? null : _tenantScopeFactory.Create(requestStore.User.UserId))
        {
            await _next(context);
        }
    }
}

/*
 * Adds a response header carrying the client settings ETag for the signed-in user, but only when
 * the request asks for the v3 JSON media type. The request then goes on down the pipeline
 * unchanged. The ETag is read from the shared settings cache by user id.
 */
namespace Oblatix.ManicTime.Server.ClientSettings
{
    using System.Threading.Tasks;
    using Oblatix.ManicTime.Server.Host;
    using Microsoft.AspNetCore.Http;


    public class AddClientSettingsEtagMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ClientSettingsCache _clientSettingsCache;


        public AddClientSettingsEtagMiddleware(RequestDelegate next, ClientSettingsCache clientSettingsCache)
        {
            _next = next;
            _clientSettingsCache = clientSettingsCache;
        }


        public async Task Invoke(HttpContext context, RequestStore requestStore)
        {
            if (requestStore.User != null)
            {
                // The Accept header must be exactly this one value; a list of media types or added
                // parameters will not match, so no header is written.
                if (context.Request.Headers["Accept"].Equals("application/vnd.manictime.v3+json"))
                {
                    context.Response.Headers["ManicTime-Env-ClientSettings-ETag"] = _clientSettingsCache.Get(requestStore.User.UserId).Etag;
                }
            }
            
            await _next.Invoke(context);
        }
    }
}

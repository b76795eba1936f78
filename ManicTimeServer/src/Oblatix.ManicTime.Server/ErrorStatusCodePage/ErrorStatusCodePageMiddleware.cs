/*
 * Replaces empty error responses to browser page requests with a static HTML error page. It lets
 * the rest of the pipeline run first. It writes the page only when the status is from 400 to 599,
 * nothing has been written or described yet, and the request is neither an API request nor a
 * JavaScript request.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Controllers.Api;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage
{
    public class ErrorStatusCodePageMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ErrorStatusCodePageMiddleware> _logger;

        public ErrorStatusCodePageMiddleware(RequestDelegate next, ILogger<ErrorStatusCodePageMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            await _next.Invoke(context);

            HttpResponse response = context.Response;
            if (IsErrorStatusCode(response) && !HasResponseStarted(response)
                && !context.Request.IsApiRequest() && !context.Request.IsJavascriptRequest())
            {
                response.ContentType = "text/html; charset=utf-8";
                await response.WriteAsync(ErrorStatusCodePageResources.Error);
            }
        }

        private bool HasResponseStarted(HttpResponse response)
        {
            // A set ContentLength or ContentType counts as started, so a handler that prepared its
            // own body, even an empty one, keeps it.
            return response.HasStarted
                || response.ContentLength.HasValue
                || !string.IsNullOrEmpty(response.ContentType);
        }

        private bool IsErrorStatusCode(HttpResponse response)
        {
            return response.StatusCode >= 400 && response.StatusCode <= 599;
        }
    }
}

/*
 * Lists the base URLs at which this server can be reached, with trailing slashes trimmed and
 * duplicates removed. With a specific configured host name, only the configured URL is returned.
 * With a wildcard binding, the list is built from the machine name, the local IPv4 addresses and
 * the current request's absolute root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    [Route("ui-api/analytics/nodata")]
    public class NoDataController : Controller
    {
        public NoDataController(WebHostConfiguration configuration, UrlHelper urlHelper)
        {
            _configuration = configuration;
            _urlHelper = urlHelper;
        }

        [Authorize]
        [HttpGet,Route("")]
        public string[] Get()
        {
            var hostName = _configuration.HostName;

            // "+" and "*" mean the server listens on all addresses, so no single host name
            // describes it.
            if (!hostName.IsAnyOf("+", "*"))
            {
                return new[] {_configuration.Url};
            }

            var urls = new List<string>{CreateQrCodeUrl(Environment.MachineName)};
            urls.AddRange(NetworkInterface.GetAllNetworkInterfaces().SelectMany(a=>a.GetIPProperties().UnicastAddresses)
                .Where(a=>a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && IsDnsEligible(a))
                .Select(a => CreateQrCodeUrl(a.Address.ToString())));
            urls.Add(_urlHelper.GetAbsoluteUrl("/"));

            return urls.Select(a => a.TrimEnd('/')).Distinct().ToArray();
        }

        /// <summary>
        /// Where the platform does not support the property, the address is kept rather than
        /// dropped.
        /// </summary>
        private static bool IsDnsEligible(UnicastIPAddressInformation address)
        {
            try
            {
                return address.IsDnsEligible;
            }
            catch (PlatformNotSupportedException)
            {
                return true;
            }
        }

        private readonly WebHostConfiguration _configuration;

        private readonly UrlHelper _urlHelper;

        string CreateQrCodeUrl(string address)
        {
            return $"{_configuration.Protocol}://{address.ToLowerInvariant()}{GetPortString(_configuration.PortNumber)}/{_configuration.VirtualDir}";
        }

        /// <summary>
        /// Only port 80 is omitted; 8080 gives ":8080".
        /// </summary>
        internal static string GetPortString(int port)
        {
            return port != 80 ? $":{port}" : string.Empty;
        }
    }
}

/*
 * Serves a PNG image for one report group, found by group type and display key. It returns the
 * group's stored 16 or 32 pixel icon if it has one. Otherwise it returns a square in the group's
 * color or in a requested color, and failing both a lazily built 1x1 rectangle.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.ImageServiceProvider;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    [Route("ui-api/analytics/image")]
    public class ImageController : Controller
    {
        /// <summary>
        /// Response cache lifetime in seconds: 30 × 86,400 = 2,592,000.
        /// </summary>
        private const int MaxAge30Days = 30 * 24 * 60 * 60; // 30 days

        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly IImageServiceProvider _imageServiceProvider;

        /// <summary>
        /// Built on first use and kept only for the life of this controller instance.
        /// </summary>
        private MemoryStream _transparentImage;

        public MemoryStream TransparentImage => _transparentImage ??= CreateColoredImage(1);

        public ImageController(IActivityReportDatabase activityReportDatabase,IImageServiceProvider imageServiceProvider)
        {
            _activityReportDatabase = activityReportDatabase;
            _imageServiceProvider = imageServiceProvider;
        }

        [Authorize]
        [HttpGet, Route("")]
        [ResponseCache(Duration = MaxAge30Days)]
        public async Task<object> Get(
            [FromQuery] ReportGroupType groupType,
            [FromQuery] string displayKey,
            CancellationToken cancellationToken,
            [FromQuery] bool small = true,
            [FromQuery] string color = null)
        {
            var activityReportCommonGroups =
                await _activityReportDatabase.GetCommonGroupsAsync(groupType, new[] {displayKey}, cancellationToken);

            // SingleOrDefault throws if the lookup yields more than one group for the key, and
            // gives null when it yields none.
            var activityReportCommonGroup = activityReportCommonGroups.SingleOrDefault();

            // Set before branching so every returned stream, fallbacks included, is sent as PNG.
            Response.ContentType = MediaTypes.ImagePng;

            var size = small ? 16 : 32;
            
            if (activityReportCommonGroup == null)
            {
                if (color == null)
                    return TransparentImage;

                // Any failure while drawing the requested color falls back to the 1x1 image
                // instead of failing the request.
                try
                {
                    // Strips one leading '#', so "#FF0000" and "FF0000" reach the provider the
                    // same way.
                    color = color.StartsWith("#") ? color.Substring(1) : color;
                    return CreateColoredImage(size, color);
                }
                catch
                {
                    return TransparentImage;
                }
            }

            // The small flag picks both the stored icon size and, for drawn fallbacks, the 16 or
            // 32 pixel square.
            var buffer = small ? activityReportCommonGroup.Icon16 : activityReportCommonGroup.Icon32;

            if (buffer != null)
            {
                return new MemoryStream(buffer);
            }
            else if (activityReportCommonGroup.Color != null)
            {
                return CreateColoredImage(size, activityReportCommonGroup.Color);
            }
            else
            {
                return TransparentImage;
            }
        }

        private MemoryStream CreateColoredImage(int size, string color = null)
        {
            return new MemoryStream(_imageServiceProvider.CreateRectangle(size,size,color));
        }
    }
}

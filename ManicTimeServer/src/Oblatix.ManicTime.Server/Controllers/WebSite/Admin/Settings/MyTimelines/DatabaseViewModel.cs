/*
 * Holds one database's details for display as plain settable properties: identity, users, device,
 * timeline count, last update time, versions, permission flags, its timelines and screenshot
 * diagnostics.
 */
using System;
using Oblatix.ManicTime.Server.Screenshots;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class DatabaseViewModel
    {
        public string DatabaseId { get; set; }

        public string[] Usernames { get; set; }

        public string[] UserDisplayNames { get; set; }

        public string DeviceDisplayName { get; set; }

        public int NoOfTimelines { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public string[] Versions { get; set; }

        /// <summary>
        /// These flags are only carried here; nothing in this class checks or enforces them.
        /// </summary>
        public bool CanRename { get; set; }

        public bool CanDelete { get; set; }

        public bool IsServerDatabase { get; set; }

        public TimelineViewModel[] Timelines { get; set; }

        public ScreenshotsDiagnosticsViewModel[] ScreenshotsDiagnostics { get; set; }
    }
}

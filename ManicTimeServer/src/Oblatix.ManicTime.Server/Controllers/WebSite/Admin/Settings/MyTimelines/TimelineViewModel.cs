/*
 * Flat data object describing one timeline for the settings page: its owner, key, schema, names,
 * last update time in UTC, current change id, version and deletability.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class TimelineViewModel
    {
        public string Username { get; set; }
        public string TimelineKey { get; set; }
        public string SchemaName { get; set; }
        public string DisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string Version { get; set; }
        public string DeviceDisplayName { get; set; }
        public bool CanDelete { get; set; }
    }
}

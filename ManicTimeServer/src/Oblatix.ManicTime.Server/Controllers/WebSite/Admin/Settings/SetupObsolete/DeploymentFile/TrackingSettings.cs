/*
 * Deployment file tracking section: its lists, nullable flags and inactivity value are copied
 * unchanged into user settings, and its schedule is converted to the legacy form.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class TrackingSettings
{
    public TrackingListsDto TrackingLists { get; set; }

    public TrackingScheduleDto Schedule { get; set; }

    public bool? AllowOffTheRecord { get; set; }

    public bool? TrackPrivateBrowsing { get; set; }

    public int? AwayWhenInactiveFor { get; set; }
}

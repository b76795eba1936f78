/*
 * Two plain data holders: one pairs a timeline selection type with a time snap in minutes, the
 * other holds a screenshots-enabled flag fixed by its constructor.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;

public class DayViewSettings
{
	public TimelineSelectionType TimelineSelectionType;
	public int TimeSnapInMinutes;
}

public class GeneralScreenshotsSettings
{
	public bool Enabled { get; }

	public GeneralScreenshotsSettings(bool enabled)
	{
		Enabled = enabled;
	}
}

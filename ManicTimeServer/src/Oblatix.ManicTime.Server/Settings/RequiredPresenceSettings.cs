/*
 * Shapes of a required-presence window: an enabled flag with start and end times of day, which are
 * required in the first class and optional in the second.
 */
using System;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Settings;

public class RequiredPresenceSettings
{
	public bool Enabled { get; set; }
	public TimeSpan StartTimeOfDay { get; set; }
	public TimeSpan EndTimeOfDay { get; set; }
}

public class NullableRequiredPresenceSettings
{
	public bool Enabled { get; set; }
	public TimeSpan? StartTimeOfDay { get; set; }
	public TimeSpan? EndTimeOfDay { get; set; }
}

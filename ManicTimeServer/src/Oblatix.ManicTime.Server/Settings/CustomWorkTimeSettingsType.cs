namespace Oblatix.ManicTime.Server.Settings;

/// <summary>A user's own work time setting: the same as everyone's, their own value, or none.</summary>
public enum CustomWorkTimeSettingsType
{
	/// <summary>
	/// Same is 0, so an unset value follows everyone's setting.
	/// </summary>
	Same,
	Own,
	Disabled
}

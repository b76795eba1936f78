namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Which tags count as active time: all of them, or only those listed in <see cref="ServerActiveTimeSettings.Tags"/>.</summary>
public enum ActiveTagsType
{
	/// <summary>
	/// All is 0, so an unset value means all tags.
	/// </summary>
	All,
	Selected
}

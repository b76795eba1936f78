namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>How often (minutes) the client publishes to the server. (legacy settings file)</summary>
public class ManicTimeSettingsTimelinePublisher
{
	/// <summary>
	/// Minutes; zero or negative values are not rejected here.
	/// </summary>
	public int? PublishInterval { get; set; }
}

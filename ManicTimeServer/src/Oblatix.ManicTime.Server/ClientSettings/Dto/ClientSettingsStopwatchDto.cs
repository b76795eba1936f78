namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "stopwatch" section of client settings.</summary>
public class ClientSettingsStopwatchDto
{
	/// <summary>
	/// Null leaves the client's own setting, and the section is then dropped.
	/// </summary>
	public bool? StopOnAppExit { get; set; }
}

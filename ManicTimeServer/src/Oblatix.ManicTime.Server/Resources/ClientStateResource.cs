namespace Oblatix.ManicTime.Server.Resources;

/// <summary>The state a desktop client sends to api/clientState: its running stopwatch, null when none runs.</summary>
public class ClientStateResource
{
	/// <summary>
	/// Null when no stopwatch runs.
	/// </summary>
	public StopwatchStateResource? StopwatchState { get; set; }
}

namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A stopwatch running in a desktop client: the tags it will be saved with and when it was started.</summary>
public class StopwatchStateResource
{
	public string? Tags { get; set; }

	/// <summary>
	/// Keeps the client's offset along with the instant.
	/// </summary>
	public DateTimeOffset StartTime { get; set; }
}

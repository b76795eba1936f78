namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>No timeline has the key asked for (answered 404).</summary>
public class TimelineNotFoundException : NotFoundException
{
	/// <summary>
	/// For key "abc" the message is: Timeline 'abc' does not exist.
	/// </summary>
	public TimelineNotFoundException(string timelineKey)
		: base($"Timeline '{timelineKey}' does not exist.")
	{
	}
}

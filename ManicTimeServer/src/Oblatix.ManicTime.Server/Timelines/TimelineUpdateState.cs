namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Whether changes of a timeline are being stored right now, as clients are told it.</summary>
public sealed class TimelineUpdateState
{
	/// <summary>
	/// Only these two instances exist, so they compare by reference; Name is the text clients
	/// receive.
	/// </summary>
	public static readonly TimelineUpdateState Updating = new("Updating");
	public static readonly TimelineUpdateState Idle = new("Idle");

	private TimelineUpdateState(string name)
	{
		Name = name;
	}

	public string Name { get; }

	public static TimelineUpdateState Get(bool isUpdating)
	{
		return isUpdating ? Updating : Idle;
	}
}

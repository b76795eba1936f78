namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>What the signed-in user wants to do with a timeline (<see cref="TimelineServiceHelper.HasAccessToTimelineAsync"/>).</summary>
public enum TimelineAccessType
{
	/// <summary>See it and its changes.</summary>
	Read,

	/// <summary>Change or delete it.</summary>
	Write,

	/// <summary>Change its activities as another user.</summary>
	EditContent,

	/// <summary>Add activities to it as another user.</summary>
	AddActivity
}

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>
/// A group's (a person's: <see cref="GroupId"/> is the user id) first and last active time, local clock times; null when its
/// timelines hold no active time.
/// </summary>
public record GetLastActiveTimeGroup(string GroupId, DateTime? FirstActiveTime, DateTime? LastActiveTime);

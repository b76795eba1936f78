using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>
/// The day work summaries from <see cref="From"/> to <see cref="To"/> (both included) of the timelines <see cref="Filter"/>
/// lets through, one list a key (<see cref="KeySelector"/>: a user, a user's device); <see cref="WithMetadata"/> adds the leave of each day.
/// </summary>
public record DayWorkSummaryQuery<TKey>(DateOnly From, DateOnly To, bool WithMetadata, Func<Timeline, TKey> KeySelector)
	where TKey : notnull
{
	/// <summary>
	/// Lets every timeline through unless set with an initializer or a with-expression; the
	/// factories below leave it at that.
	/// </summary>
	public Func<Timeline, bool> Filter { get; init; } = _ => true;
}

/// <summary>
/// Factories for the two groupings. Grouping by owner and environment gives a user with two devices
/// two lists.
/// </summary>
public static class DayWorkSummaryQuery
{
	public static DayWorkSummaryQuery<int> GroupByUser(DateOnly from, DateOnly to, bool withMetadata) =>
		new(from, to, withMetadata, a => a.OwnerId);

	public static DayWorkSummaryQuery<UserEnvironment> GroupByUserEnvironment(DateOnly from, DateOnly to, bool withMetadata) =>
		new(from, to, withMetadata, a => new UserEnvironment(a.OwnerId, a.EnvironmentId));
}

/*
 * Exposes the timeline data as tables of this connection: environments, activities with their
 * revisions, intervals, issues, and leave intervals with their revisions. Queries built on these
 * properties run through this same connection.
 */
using LinqToDB;
using Oblatix.ManicTime.Server.Data.Dao;

namespace Oblatix.ManicTime.Server;

public partial class DataConnectionAdapter
{
	public ITable<TimelineEnvironmentDao> TimelineEnvironments => this.GetTable<TimelineEnvironmentDao>();

	public ITable<ActivityDao> Activities => this.GetTable<ActivityDao>();

	public ITable<ActivityRevisionDao> ActivityRevisions => this.GetTable<ActivityRevisionDao>();

	public ITable<TimelineIntervalDao> TimelineIntervals => this.GetTable<TimelineIntervalDao>();

	public ITable<IssueDao> Issues => this.GetTable<IssueDao>();

	public ITable<LeaveIntervalDao> LeaveIntervals => this.GetTable<LeaveIntervalDao>();

	public ITable<LeaveIntervalRevisionDao> LeaveIntervalRevisions => this.GetTable<LeaveIntervalRevisionDao>();
}

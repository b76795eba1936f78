/*
 * Holds one group's usage totals and derives the averages and the away percentage from them once,
 * when the full constructor runs.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
	public class UsageGridDataItem
	{
		/// <summary>
		/// Derived values are fixed at construction, so changing the totals through their setters
		/// later does not update them. The parameterless constructor leaves them null.
		/// </summary>
		private readonly double? _avgNoOfInterruptions;
		private readonly double? _percentAway;
		private readonly int? _averageActiveTime;
		private readonly int? _averageAwayTime;

		public UsageGridDataItem() { }
		public UsageGridDataItem(string groupId, string groupName, int? totalActiveTime, int? totalAwayTime, int? totalInterruptions, int activeDayCount)
		{
			GroupId = groupId;
			GroupName = groupName;
			TotalActiveTime = totalActiveTime;
			TotalAwayTime = totalAwayTime;
			TotalInterruptions = totalInterruptions;
			_percentAway = CalculatePercentAway();
			_averageActiveTime = CalculateAverageTime(TotalActiveTime, activeDayCount);
			_averageAwayTime = CalculateAverageTime(TotalAwayTime, activeDayCount);
			_avgNoOfInterruptions = CalculateAvgNoOfInterruptions(TotalInterruptions, activeDayCount);

		}

		public string GroupId { get; set; }
		public string GroupName { get; set; }
		public int? TotalActiveTime { get; set; }
		public int? TotalAwayTime { get; set; }
		public int? TotalInterruptions { get; set; }

		public double? AvgInterruptions => _avgNoOfInterruptions;
		public double? PercentAway => _percentAway;
		public int? AverageActiveTime => _averageActiveTime;
		public int? AverageAwayTime => _averageAwayTime;

		private double? CalculateAvgNoOfInterruptions(int? totalInterruptions, int activeDayCount)
		{
			if (totalInterruptions == null) return null;
			// Interruptions divide as doubles, so 5 over 2 days gives 2.5.
			return activeDayCount != 0 ? totalInterruptions / (double?)activeDayCount : null;
		}

		/// <summary>
		/// Integer division truncates, so 7201 seconds over 3 days gives 2400. Zero days or a null
		/// total gives null.
		/// </summary>
		private int? CalculateAverageTime(int? totalTime, int activeDayCount)
		{
			if (totalTime == null) return null;
			return activeDayCount != 0 ? totalTime / activeDayCount : null;
		}

		/// <summary>
		/// Away share of all tracked time: 1200 away and 3600 active give 1200 / 4800 * 100 = 25. A
		/// null total gives null.
		/// </summary>
		private double? CalculatePercentAway() => TotalAwayTime == null || TotalActiveTime == null ? (double?)null : ((double?)TotalAwayTime / (TotalActiveTime + TotalAwayTime)) * 100;
	}
}

/*
 * Holds one day's row of the usage details grid: active and away amounts, away percentage,
 * interruptions, and work-free-day and weekend flags.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
    public class UsageDetailsGridDataItem
    {
        public DateTime Date { get; set; }
        public int? Active { get; set; }
        public int? Away { get; set; }
        public double? PercentAway { get; set; }
        public bool IsWorkFreeDay { get; set; }
        public bool IsWeekend { get; set; }
        public int? Interruptions { get; set; }
    }
}

/*
 * Captures a running stopwatch's tags and its elapsed seconds at the moment of construction.
 */
using System;
using Oblatix.ManicTime.Server.Resources;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
    public class StopwatchViewModel
    {
        public string Tags { get; private set; }

        public int Duration { get; private set; }

        public StopwatchViewModel(StopwatchStateResource stopwatchStateResource)
        {
            Tags = stopwatchStateResource.Tags;
            // Local now, cast to DateTimeOffset, minus StartTime, truncated to whole seconds: 90.7
            // s elapsed gives 90.
            Duration = (int)(((DateTimeOffset) DateTime.Now - stopwatchStateResource.StartTime).TotalSeconds);
        }
    }
}

/*
 * Marks telemetry that must be kept whole by setting its sampling percentage to 100, then always
 * passes the item on to the next processor. An item qualifies if it is a trace at or above the
 * configured severity, or if its CategoryName property starts with a configured prefix. Items that
 * do not support sampling pass through untouched.
 */
using System;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
	public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
	{
		private readonly ITelemetryProcessor _next;
		private readonly string[] _excludedCategories;
		private readonly SeverityLevel? _excludedMinSeverityLevel;

		public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
		{
			_next = next ?? throw new ArgumentNullException(nameof(next));
			_excludedCategories = excludedCategories;
			_excludedMinSeverityLevel = excludedMinSeverityLevel;
		}

		public void Process(ITelemetry telemetry)
		{
			if (telemetry is ISupportSampling samplingItem)
			{
				if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
				{
					// Only the percentage changes. The item is never dropped here.
					samplingItem.SamplingPercentage = 100;
				}
			}

			// Pass operation to next processor
			_next.Process(telemetry);
		}

		private bool IsExcludedSeverityLevel(ITelemetry telemetry)
		{
			if (_excludedMinSeverityLevel.HasValue)
			{
				#pragma warning disable 618 // This should be supported by ai sdk.
				// The nullable comparison is false when a trace has no severity. For example, with
				// a Warning minimum, Error matches and Information does not.
				if (telemetry is TraceTelemetry t && t.SeverityLevel >= _excludedMinSeverityLevel.Value)
				#pragma warning restore 618
				{
					return true;
				}
			}

			return false;
		}

		private bool IsExcludedCategory(ITelemetry telemetry)
		{
			// A null or empty prefix list never matches.
			if (_excludedCategories?.Any() ?? false)
			{
				if (telemetry is ISupportProperties withProperties &&
					withProperties.Properties.TryGetValue("CategoryName", out string categoryName) &&
					!string.IsNullOrWhiteSpace(categoryName))
				{
					// The prefix match ignores case. For example, "Microsoft" matches
					// "microsoft.AspNetCore.Hosting".
					return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
				}
			}

			return false;
		}
	}
}

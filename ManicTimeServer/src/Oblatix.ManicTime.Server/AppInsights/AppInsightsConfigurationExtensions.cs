/*
 * Sets up Application Insights sampling when the application starts, using the bound sampling
 * settings. The extended processor goes into the default sink's chain first, then the standard
 * sampling processor, and the chain is built once. If the percentage is missing or out of range,
 * nothing is configured and the builder is returned unchanged.
 */
using System.Linq;
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
	public static class AppInsightsConfigurationExtensions
	{
		public static Microsoft.AspNetCore.Builder.IApplicationBuilder ConfigureAppInsights(this Microsoft.AspNetCore.Builder.IApplicationBuilder app)
		{
			AppInsightsSamplingSettings settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
			// A null Percentage fails this pattern, so sampling stays off. For example, 25 enables
			// it and 150 skips it.
			if (settings.Percentage is >= 0 and <= 100)
			{
				TelemetryConfiguration configuration = app.ApplicationServices.GetService<TelemetryConfiguration>();

				Microsoft.ApplicationInsights.Extensibility.Implementation.TelemetryProcessorChainBuilder builder = configuration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
				// The extended processor is added only when a category or severity exclusion is
				// set. It runs before sampling, so its marks are already on each item when
				// sampling sees it.
				if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
				{
					builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
				}

				// The sampling processor takes one comma-separated string. For example,
				// ["Request","Exception"] becomes "Request,Exception", and null stays null.
				string excludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
				builder.UseSampling(settings.Percentage.Value, excludedTypes: excludedTypes);

				// Build is needed for the chain changes made above to take effect.
				builder.Build();

				Microsoft.Extensions.Logging.ILogger logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
				logger.LogInformation("Sampling enabled: " + settings.ToJson());
			}

			return app;
		}
	}
}

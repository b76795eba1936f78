using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsServiceCollectionExtensions
{
	public const string ConnectionStringKey = "ApplicationInsights:ConnectionString";
	public const string ConnectionStringVariable = "APPLICATIONINSIGHTS_CONNECTION_STRING";
	public const string SamplingSection = "ApplicationInsights:Sampling";

	/// <summary>
	/// Sends telemetry to Application Insights when a connection string is configured (<see cref="ConnectionStringKey"/> or the
	/// <see cref="ConnectionStringVariable"/> environment variable), with the sampling of <see cref="SamplingSection"/>
	/// (applied by <see cref="AppInsightsConfigurationExtensions.ConfigureAppInsights"/>). Without one nothing is sent.
	/// </summary>
	public static IServiceCollection AddAppInsights(this IServiceCollection services, IConfiguration configuration)
	{
		// The configuration key wins; the environment variable is read only when that key is
		// empty.
		string? connectionString = configuration[ConnectionStringKey];
		if (string.IsNullOrEmpty(connectionString))
		{
			connectionString = Environment.GetEnvironmentVariable(ConnectionStringVariable);
		}

		if (string.IsNullOrEmpty(connectionString))
		{
			// Without a connection string nothing is registered, sampling settings included.
			return services;
		}

		services.Configure<AppInsightsSamplingSettings>(configuration.GetSection(SamplingSection));
		services.AddApplicationInsightsTelemetry(a =>
		{
			a.ConnectionString = connectionString;
			// Adaptive sampling is off, so only the sampling from SamplingSection applies.
			a.EnableAdaptiveSampling = false;
		});

		return services;
	}
}

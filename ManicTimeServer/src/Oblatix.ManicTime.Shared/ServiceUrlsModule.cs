/*
 * Sets the error-report service URL from the settings once the container is built. A missing
 * setting gives "" and a trailing '/' is trimmed, so appending "/save" gives one slash.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared;

/// <summary>Reads <see cref="ServiceUrls"/> from the settings.</summary>
public class ServiceUrlsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterBuildCallback(a =>
			ServiceUrls.ErrorReportService = (a.Resolve<GlobalAppSettings>().GetSnapshot().Get<string?>("serviceUrls.errorReportService") ?? "").TrimEnd('/'));
	}
}

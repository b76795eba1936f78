/*
 * Registers FileDataExportService with Autofac as one instance shared across the container.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.DataExport.File;

public class DataExportModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<FileDataExportService>().SingleInstance();
	}
}

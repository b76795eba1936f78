using Autofac;
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>The server licence: its verification, reading and writing; the mode the server runs in comes from it.</summary>
public class LicensingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// All licence services are single instances. LicenseReader is one registration, so the
		// same instance serves both LicenseReader and ILicenseReader.
		builder.RegisterType<LicenseDataProvider>().As<ILicenseDataProvider>().SingleInstance();
		builder.RegisterType<LicenseCache>().SingleInstance();
		builder.RegisterType<LicenseReader>().AsSelf().As<ILicenseReader>().SingleInstance();
		builder.RegisterType<LicenseWriter>().As<ILicenseWriter>().SingleInstance();

		// Runs once the container is built, so the mode manager gets the licence reader from the
		// finished container.
		builder.RegisterBuildCallback(a => Platform.Current.ModeManager.Initialize(a.Resolve<ILicenseReader>()));
	}
}

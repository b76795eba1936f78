/*
 * Registers the screenshot services with Autofac, each as one shared instance for the container
 * except the URL provider.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Storage;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// Exposed both as itself and as IDocumentDatabase.
		builder.RegisterType<ScreenshotsDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<ScreenshotStorageService>().SingleInstance();
		builder.RegisterType<ScreenshotCaptureFileService>().SingleInstance();
		builder.RegisterType<ScreenshotsDeleteService>().SingleInstance();
		builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
		// A new ScreenshotUrlProvider for each lifetime scope, resolved through
		// IScreenshotUrlProvider.
		builder.RegisterType<ScreenshotUrlProvider>().As<IScreenshotUrlProvider>().InstancePerLifetimeScope();
	}
}

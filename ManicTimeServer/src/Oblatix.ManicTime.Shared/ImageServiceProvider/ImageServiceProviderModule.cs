/*
 * Autofac module that makes one shared PngImageServiceProvider answer every IImageServiceProvider
 * request.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.ImageServiceProvider;

public class ImageServiceProviderModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<PngImageServiceProvider>().As<IImageServiceProvider>().SingleInstance();
	}
}

/*
 * Registers the translation file reader and the translation cache as single instances, so every
 * request shares the cached translations.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.TranslationServices;

public class TranslationServicesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TranslationService>().SingleInstance();
		builder.RegisterType<TranslationCache>().SingleInstance();
	}
}

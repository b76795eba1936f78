/*
 * Registers the settings services in the Autofac container, each as a single shared instance.
 */
using Autofac;
using Oblatix.ManicTime.Server.Settings.Migrations;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Settings
{
	public class SettingsServiceModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// One instance serves as itself and as the settings, cache and document database
			// services.
			builder.RegisterType<ServerSettingsService>()
				.AsSelf()
				.As<IServerSettingsService>()
				.As<Shared.ICacheThings>()
				.As<IDocumentDatabase>()
				.SingleInstance();

			// Also registered as an IDocumentDatabase, next to the settings service.
			builder.RegisterType<MigrateLegacyUserSettingsDatabase>()
				.AsSelf()
				.As<IDocumentDatabase>()
				.SingleInstance();

			builder.RegisterType<PredefinedSmtpProviderDic>()
				.SingleInstance();

			builder.RegisterType<DefaultSettingsMigrationService>()
				.SingleInstance();
		}
	}
}

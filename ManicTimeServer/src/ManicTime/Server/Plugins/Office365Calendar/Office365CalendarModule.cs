using Autofac;
using ManicTime.Server.Plugins.Office365Calendar.Authentication;
using ManicTime.Server.Plugins.Office365Calendar.Settings;
using Oblatix.ManicTime.Server.Plugins.Connections;

namespace ManicTime.Server.Plugins.Office365Calendar;

/// <summary>The Office 365 Calendar plug-in: its settings service (its connection URLs under "office365calendar"), sign-in sessions and garbage collector.</summary>
public class Office365CalendarModule : Module
{
	public const string PluginName = "office365calendar";

	protected override void Load(ContainerBuilder builder)
	{
		// The URLs are built for PluginName, the same name the controller's route uses, so the
		// paths they give reach it.
		builder.RegisterType<SettingsService>()
			.WithParameter(TypedParameter.From(new ConnectionUrls(PluginName)))
			.InstancePerLifetimeScope();
		// Per scope is enough because the sessions themselves are kept in a static store.
		builder.RegisterType<AuthenticationSessionService>().InstancePerLifetimeScope();
		builder.RegisterType<GarbageCollector>().InstancePerLifetimeScope();
	}
}

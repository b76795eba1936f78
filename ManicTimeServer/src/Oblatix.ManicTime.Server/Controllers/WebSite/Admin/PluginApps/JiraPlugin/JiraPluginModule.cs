/*
 * Registers the Jira plug-in's authentication, HTTP client and data provider with Autofac, one
 * instance of each per lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;

public class JiraPluginModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<JiraAuthentication>().InstancePerLifetimeScope();
		builder.RegisterType<JiraHttpClient>().InstancePerLifetimeScope();
		builder.RegisterType<JiraDataProvider>().InstancePerLifetimeScope();
	}
}

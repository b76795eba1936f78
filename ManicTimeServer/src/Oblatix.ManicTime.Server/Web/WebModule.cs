/*
 * Registers the web host as one shared instance, and the URL helper once per lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Web;

public class WebModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
		builder.RegisterType<UrlHelper>().InstancePerLifetimeScope();
	}
}

/*
 * Registers LanguagesEnumerator with Autofac as a single instance shared by the whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General;

public class LanguagesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LanguagesEnumerator>().SingleInstance();
	}
}

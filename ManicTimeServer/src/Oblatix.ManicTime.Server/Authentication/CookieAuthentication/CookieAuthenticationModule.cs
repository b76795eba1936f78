/*
 * Registers CookieValidator as one instance shared by the whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Authentication.CookieAuthentication;

public class CookieAuthenticationModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<CookieValidator>().SingleInstance();
	}
}

/*
 * Registers PasswordValidator with Autofac as one instance shared by the container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.PasswordPolicy;

public class PasswordPolicyModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<PasswordValidator>().SingleInstance();
	}
}

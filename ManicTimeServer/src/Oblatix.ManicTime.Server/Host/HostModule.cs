/*
 * Registers RequestStore with Autofac as one instance per lifetime scope, so components resolved
 * in the same scope share one user, environment and set of demo values.
 */
using Autofac;
using Autofac.Core;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Host
{
	public class HostModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<RequestStore>()
				.InstancePerLifetimeScope();
		}
	}

	public class RequestStore
	{
		public ServerUser User { get; set; }
		public SystemEnvironment Environment { get; set; }
		public bool? IsDemoAdmin { get; set; }
		public int DemoUserRole { get; set; }
	}
}

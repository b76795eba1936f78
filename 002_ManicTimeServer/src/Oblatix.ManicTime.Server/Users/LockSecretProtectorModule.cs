using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>Loads the key of <see cref="LockSecretProtector"/> when the container is built, before users are created or unlocked.</summary>
public class LockSecretProtectorModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterBuildCallback(a => LockSecretProtector.Initialize(a.Resolve<GlobalAppSettings>()));
	}
}

using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Loads the key of <see cref="Crypter"/> when the container is built, before users are created or mail is sent.</summary>
public class CrypterModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// Runs once after the build; Encrypt and Decrypt throw InvalidOperationException until
		// then.
		builder.RegisterBuildCallback(a => Crypter.Initialize(a.Resolve<GlobalAppSettings>()));
	}
}

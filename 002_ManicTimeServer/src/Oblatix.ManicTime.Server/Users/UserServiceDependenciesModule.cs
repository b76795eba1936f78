using Autofac;
using Oblatix.ManicTime.Server.Screenshots;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The services of later areas that <see cref="UserService"/> takes (screenshots diagnostics); the leave ones are registered
/// by LeaveOfAbsenceModule.
/// </summary>
public class UserServiceDependenciesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
	}
}

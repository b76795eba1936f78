using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The services of later areas that <see cref="UserService"/> takes (leave, screenshots diagnostics). LeaveOfAbsenceModule
/// registers the leave ones as well but does not build yet (it also registers LeaveControllerService): drop those lines then.
/// </summary>
public class UserServiceDependenciesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LeaveDatabase>().As<IDocumentDatabase>().AsSelf().SingleInstance();
		builder.RegisterType<LeaveTypeDatabase>().As<IDocumentDatabase>().AsSelf().SingleInstance();
		builder.RegisterType<LeaveService>().InstancePerLifetimeScope();
		builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
	}
}

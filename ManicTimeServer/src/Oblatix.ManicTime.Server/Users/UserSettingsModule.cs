/*
 * Registers WindowsUserFinder as the one shared IWindowsUserFinder instance in the container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Users
{
    public class UserSettingsModule : Module
    {
        protected override void Load(ContainerBuilder builder) =>
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    }
}

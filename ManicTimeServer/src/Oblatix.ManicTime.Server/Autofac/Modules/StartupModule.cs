/*
 * Registers the settings and the initializer with the Autofac container so that each resolves to
 * one instance shared for the container's lifetime.
 */
using System.Net.Cache;
using Autofac;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Server.Controllers.DesktopApp.Frameworks;
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Autofac.Modules;

class StartupModule : Module
{
    #region Protected methods
    protected override void Load ( ContainerBuilder builder )
    {
        builder.RegisterType<Settings.Settings>().SingleInstance();
        // This registration serves requests for IInitializer only, not for the concrete
        // Initializer type itself.
        builder.RegisterType<Initializer>().As<IInitializer>().SingleInstance();
    }
    #endregion
}

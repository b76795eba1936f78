/*
 * Registers the license-settings handler and the credentials validator with Autofac as single
 * instances, so every component resolved from the container shares one of each.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Security;

namespace Oblatix.ManicTime.Server.Controllers
{
    public class ManicTimeServerControllersAutofacModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterType<LicensingController_SetLicenseSettings>()
                .SingleInstance();

            builder
                .RegisterType<CredentialsValidator>()
                .SingleInstance();
        }
    }
}

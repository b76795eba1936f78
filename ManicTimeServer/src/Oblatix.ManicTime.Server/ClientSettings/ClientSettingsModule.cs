/*
 * Registers the client settings cache with Autofac as one shared instance for all requests.
 */
namespace Oblatix.ManicTime.Server.ClientSettings
{
    using global::Autofac;
    
    
    public class ClientSettingsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientSettingsCache>().SingleInstance();
        }
    }
}

/*
 * Registers Uris as the IUris service in the Autofac container.
 */
namespace Oblatix.ManicTime.Server.Links
{
    using global::Autofac;

    public class LinksModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Uris>().As<IUris>();
        }
    }
}

/*
 * Registers the client state container with Autofac as one shared instance, so states set in one
 * request are seen by later ones.
 */
namespace Oblatix.ManicTime.Server.ClientStates
{
    using global::Autofac;
    
    
    public class ClientStatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientStateContainer>().SingleInstance();
        }
    }
}

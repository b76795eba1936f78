namespace Oblatix.ManicTime.Server.ClientStates
{
    using Autofac;
    
    
    public class ClientStatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientStateContainer>().SingleInstance();
        }
    }
}

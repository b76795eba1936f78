/*
 * Registers the string encryption service as one shared instance.
 */
using Autofac;

namespace Oblatix.ManicTime.Server;

internal class EncryptionStringModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<StringEncryptionService>().As<IStringEncryptionService>().SingleInstance();
    }
}

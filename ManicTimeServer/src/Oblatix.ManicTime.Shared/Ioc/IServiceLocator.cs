/*
 * Resolves services by type from the configured container.
 */
namespace Oblatix.ManicTime.Shared.Ioc;

public interface IServiceLocator
{
	T GetInstance<T>() where T : notnull;
}

/*
 * Collects instance registrations and assemblies. Configure builds one container from them, wraps
 * it in an UpdatableContainer and hands out a service locator over it. Instances are registered
 * before the assembly modules.
 */
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared.Ioc.Autofac;

namespace Oblatix.ManicTime.Shared.Ioc;

/// <summary>Builds the server's container: the given instances, and every Autofac module of the given assemblies.</summary>
public class AutofacConfigurator
{
	private readonly List<Action<ContainerBuilder>> _registrations = new();
	private readonly List<Assembly> _assemblies = new();

	public AutofacConfigurator WithInstance<T>(T instance) where T : class
	{
		// ExternallyOwned: the container never disposes the given instance.
		_registrations.Add(a => a.RegisterInstance(instance).AsSelf().ExternallyOwned());
		return this;
	}

	public AutofacConfigurator WithAssembly(Assembly assembly)
	{
		// Adding the same assembly twice keeps one entry, so its modules load once.
		if (!_assemblies.Contains(assembly))
		{
			_assemblies.Add(assembly);
		}

		return this;
	}

	public IServiceLocator Configure()
	{
		var builder = new ContainerBuilder();
		UpdatableContainer? container = null;

		foreach (var registration in _registrations)
		{
			registration(builder);
		}

		builder.RegisterAssemblyModules(_assemblies.ToArray());
		// The lambda reads the variable at resolve time, after it is assigned below, so IContainer
		// resolves to the wrapper rather than the inner container.
		builder.Register(_ => container!).As<IContainer>().ExternallyOwned();

		container = new UpdatableContainer(builder.Build());
		return new AutofacServiceLocator(container);
	}

	private class AutofacServiceLocator : IServiceLocator
	{
		private readonly IContainer _container;

		public AutofacServiceLocator(IContainer container)
		{
			_container = container;
		}

		public T GetInstance<T>() where T : notnull
		{
			return _container.Resolve<T>();
		}
	}
}

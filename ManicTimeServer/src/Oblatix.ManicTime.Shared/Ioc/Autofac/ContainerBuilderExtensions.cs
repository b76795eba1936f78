/*
 * Adds registrations from a fresh ContainerBuilder to an already built UpdatableContainer by
 * replaying the builder's deferred callbacks into a new nested scope.
 */
using System.Reflection;
using Autofac;
using Autofac.Builder;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac;

public static class ContainerBuilderExtensions
{
	private static readonly FieldInfo _configurationCallbacks =
		typeof(ContainerBuilder).GetField("_configurationCallbacks", BindingFlags.Instance | BindingFlags.NonPublic)!;

	/// <summary>Adds the builder's registrations to a container made by <see cref="AutofacConfigurator"/>.</summary>
	public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
	{
		// The container must be an UpdatableContainer, else this cast throws InvalidCastException.
		var callbacks = (List<DeferredCallback>)_configurationCallbacks.GetValue(builder)!;
		((UpdatableContainer)container).Update(a =>
		{
			foreach (var callback in callbacks)
			{
				a.RegisterCallback(callback.Callback);
			}
		});
	}
}

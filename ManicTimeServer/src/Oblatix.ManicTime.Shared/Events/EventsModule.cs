using System.Reactive.Subjects;
using Autofac;

namespace Oblatix.ManicTime.Shared.Events;

/// <summary>
/// One stream of events of each type for the application: whoever takes an <see cref="IObserver{T}"/> publishes to it,
/// whoever takes an <see cref="IObservable{T}"/> is told.
/// </summary>
public class EventsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// Single instance per closed type, so for each T the observer and the observable are the
		// same Subject.
		builder.RegisterGeneric(typeof(Subject<>))
			.As(typeof(IObservable<>))
			.As(typeof(IObserver<>))
			.SingleInstance();
	}
}

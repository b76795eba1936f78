/*
 * Wraps a built Autofac container so registrations can be added later. Update stacks a new child
 * scope holding them on top of _current. Resolving and scope creation go to that newest scope,
 * which still sees every older registration through its parents. DiagnosticSource,
 * CurrentScopeEnding and disposal go to the root container instead.
 */
using System.Diagnostics;
using System.Runtime.Loader;
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using Autofac.Core.Resolving;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac;

/// <summary>
/// A container that takes registrations after it is built: each update is a nested lifetime scope
/// holding the new registrations, and the container resolves from the newest one.
/// </summary>
public class UpdatableContainer : IContainer
{
	private readonly IContainer _root;
	private readonly object _syncRoot = new();
	/// <summary>
	/// Newest scope: it starts as the root and is replaced only in Update under _syncRoot. Readers
	/// take no lock and see either the old or the new scope.
	/// </summary>
	private ILifetimeScope _current;

	public UpdatableContainer(IContainer root)
	{
		_root = root;
		_current = root;
	}

	public void Update(Action<ContainerBuilder> configure)
	{
		lock (_syncRoot)
		{
			// Each update nests in the previous one, so after two updates the chain is root, then
			// scope 1, then scope 2.
			_current = _current.BeginLifetimeScope(configure);
		}
	}

	public DiagnosticListener DiagnosticSource => _root.DiagnosticSource;
	public IComponentRegistry ComponentRegistry => _current.ComponentRegistry;
	public IDisposer Disposer => _current.Disposer;
	public object Tag => _current.Tag;

	public ILifetimeScope BeginLifetimeScope() => _current.BeginLifetimeScope();
	public ILifetimeScope BeginLifetimeScope(object tag) => _current.BeginLifetimeScope(tag);
	public ILifetimeScope BeginLifetimeScope(Action<ContainerBuilder> configurationAction) => _current.BeginLifetimeScope(configurationAction);
	public ILifetimeScope BeginLifetimeScope(object tag, Action<ContainerBuilder> configurationAction) => _current.BeginLifetimeScope(tag, configurationAction);
	public ILifetimeScope BeginLoadContextLifetimeScope(AssemblyLoadContext loadContext, Action<ContainerBuilder>? configurationAction = null) => _current.BeginLoadContextLifetimeScope(loadContext, configurationAction);
	public ILifetimeScope BeginLoadContextLifetimeScope(object tag, AssemblyLoadContext loadContext, Action<ContainerBuilder>? configurationAction = null) => _current.BeginLoadContextLifetimeScope(tag, loadContext, configurationAction);
	public object ResolveComponent(in ResolveRequest request) => _current.ResolveComponent(request);

	public event EventHandler<LifetimeScopeBeginningEventArgs>? ChildLifetimeScopeBeginning
	{
		// Handlers attach to the scope that is current at that moment and stay on it after a later
		// Update.
		add => _current.ChildLifetimeScopeBeginning += value;
		remove => _current.ChildLifetimeScopeBeginning -= value;
	}

	public event EventHandler<LifetimeScopeEndingEventArgs>? CurrentScopeEnding
	{
		add => _root.CurrentScopeEnding += value;
		remove => _root.CurrentScopeEnding -= value;
	}

	public event EventHandler<ResolveOperationBeginningEventArgs>? ResolveOperationBeginning
	{
		add => _current.ResolveOperationBeginning += value;
		remove => _current.ResolveOperationBeginning -= value;
	}

	public void Dispose()
	{
		// Only the root is disposed here.
		_root.Dispose();
	}

	public ValueTask DisposeAsync()
	{
		return _root.DisposeAsync();
	}
}

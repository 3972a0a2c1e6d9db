/*
 * Keeps one view-model instance per type and makes it the current page on request, resolving it
 * from the service provider the first time or, if none is registered, creating it with its
 * parameterless constructor. Each navigation logs a timestamped history entry, then calls
 * OnNavigatedTo and raises Navigated.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace BelviNex.Client.Infrastructure;

public sealed partial class NavigationService : ObservableObject
{
	private readonly IServiceProvider _services;
	private readonly Dictionary<Type, ObservableObject> _instances = [];

	public NavigationService(IServiceProvider services)
	{
		_services = services;
	}

	public event EventHandler<ObservableObject>? Navigated;

	[ObservableProperty]
	public partial ObservableObject? Current { get; set; }

	public List<string> History { get; } = [];

	public T Navigate<T>() where T : ObservableObject
	{
		if (!_instances.TryGetValue(typeof(T), out var vm))
		{
			vm = (ObservableObject)(_services.GetService(typeof(T))
				?? Activator.CreateInstance(typeof(T)))!;
			_instances[typeof(T)] = vm;
		}
		History.Add($"{DateTime.Now:HH:mm:ss.fff} {typeof(T).Name}");
		// Dropping the oldest entry keeps the history at no more than 50 entries.
		if (History.Count > 50) History.RemoveAt(0);
		Current = vm;
		(vm as INavigationAware)?.OnNavigatedTo();
		Navigated?.Invoke(this, vm);
		return (T)vm;
	}

	public bool IsCurrent<T>() => Current is T;

	public void Reset()
	{
		// Clearing the cache means the next Navigate of each type obtains a fresh instance.
		_instances.Clear();
		Current = null;
	}
}

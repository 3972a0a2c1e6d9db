/*
 * Shows short-lived toast messages in an observable collection that a view can bind to. It keeps
 * at most four toasts and removes each one after a delay set by its kind: 4 seconds for info and
 * success, 7 for warning and 10 for error. Calls from other threads are posted to the UI
 * dispatcher before the collection is touched.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelviNex.Client.Infrastructure;

public sealed class Notifier : ObservableObject
{
	public ObservableCollection<Toast> Toasts { get; } = [];

	public sealed record Toast(string Message, string Kind)
	{
		/// <summary>
		/// Maps the kind to an ARGB colour string, and any other kind, including info, gets the
		/// default colour.
		/// </summary>
		public string Brush => Kind switch
		{
			"success" => "#FF46C275",
			"warning" => "#FFF0A73B",
			"error" => "#FFE5533D",
			_ => "#FF5AA9E6"
		};
	}

	public void Info(string message) => Show(message, "info", 4);
	public void Success(string message) => Show(message, "success", 4);

	public void Warning(string message) => Show(message, "warning", 7);

	public void Error(string message) => Show(message, "error", 10);

	private void Show(string message, string kind, int seconds)
	{
		var dispatcher = Application.Current?.Dispatcher;
		if (dispatcher is not null && !dispatcher.CheckAccess())
		{
			dispatcher.BeginInvoke(() => Show(message, kind, seconds));
			return;
		}
		var toast = new Toast(message, kind);
		Toasts.Add(toast);
		while (Toasts.Count > 4) Toasts.RemoveAt(0);
		// Each toast gets its own timer, which stops after its first tick so the toast is removed
		// only once.
		var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			Toasts.Remove(toast);
		};
		timer.Start();
	}

	public void Dismiss(Toast toast) => Toasts.Remove(toast);
}

/*
 * Turns the settings' SettingsChanged event into observables of a chosen value, and subscribes
 * handlers to them. Each stream starts with a new AsyncEventArgs, so a subscriber gets the current
 * value at once. After that it re-reads the value on every event. It passes a value on only when
 * the value differs from the previous one. The async-handler overloads run the handler inside the
 * event args' HandleAsync.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex;

public static class AppSettingsExtensions
{
	/// <summary>
	/// Throws ArgumentNullException for a null URL and UriFormatException for a string that is not
	/// an absolute URI.
	/// </summary>
	public static Uri GetServerUri(this IAppSettings settings)
	{
		return new Uri(settings.GalsanexBackendUrl);
	}

	public static IObservable<(AsyncEventArgs Args, T Value)> ObserveSettingChanged<T>(this IAppSettings appSettings, Func<IAppSettings, Task<T>> getValue)
	{
		// Concat subscribes to each inner FromAsync only after the previous one completes, so
		// reads for quick successive events run one at a time and in event order.
		return Observable.Concat(Observable.Select(Observable.StartWith(Observable.Select(Observable.FromEventPattern<EventHandler<AsyncEventArgs>, AsyncEventArgs>((EventHandler<AsyncEventArgs> h) => appSettings.SettingsChanged += h, (EventHandler<AsyncEventArgs> h) => appSettings.SettingsChanged -= h), (EventPattern<AsyncEventArgs> args) => args.EventArgs), new AsyncEventArgs()), (AsyncEventArgs a) =>
		{
			return Observable.FromAsync<(AsyncEventArgs, T)>(async () =>
			{
				// Stays default(T) unless the callback passed to HandleAsync assigns it.
				T value = default(T);
				await a.HandleAsync(async () =>
				{
					value = await getValue(appSettings);
				});
				return (a, value);
			});
		})).DistinctUntilChanged(((AsyncEventArgs Args, T Value) t) => t.Value);
	}

	public static IObservable<(AsyncEventArgs Args, T Value)> ObserveSettingChanged<T>(this IAppSettings appSettings, Func<IAppSettings, T> getValue)
	{
		// This is the same pipeline without Concat, because the value is read synchronously inside
		// Select.
		return Observable.Select(Observable.StartWith(Observable.Select(Observable.FromEventPattern<EventHandler<AsyncEventArgs>, AsyncEventArgs>((EventHandler<AsyncEventArgs> h) => appSettings.SettingsChanged += h, (EventHandler<AsyncEventArgs> h) => appSettings.SettingsChanged -= h), (EventPattern<AsyncEventArgs> args) => args.EventArgs), new AsyncEventArgs()), (AsyncEventArgs a) => (a, getValue(appSettings))).DistinctUntilChanged(((AsyncEventArgs Args, T Value) t) => t.Value);
	}

	public static IDisposable OnSettingChanged<T>(this IAppSettings appSettings, Func<IAppSettings, Task<T>> getValue, Func<T, ValueTask> handler)
	{
		return appSettings.ObserveSettingChanged<T>(getValue).SubscribeAsync(async ((AsyncEventArgs Args, T Value) e) =>
		{
			await e.Args.HandleAsync(() => handler(e.Value).AsTask());
		});
	}

	public static IDisposable OnSettingChanged<T>(this IAppSettings appSettings, Func<IAppSettings, T> getValue, Func<T, ValueTask> handler)
	{
		return appSettings.ObserveSettingChanged<T>(getValue).SubscribeAsync(async ((AsyncEventArgs Args, T Value) e) =>
		{
			await e.Args.HandleAsync(() => handler(e.Value).AsTask());
		});
	}

	public static IDisposable OnSettingChanged<T>(this IAppSettings appSettings, Func<IAppSettings, T> getValue, Action<T> handler)
	{
		// Unlike the other overloads, the handler is called directly rather than inside the args'
		// HandleAsync.
		return appSettings.ObserveSettingChanged<T>(getValue).SubscribeAsync(((AsyncEventArgs Args, T Value) e) =>
		{
			handler(e.Value);
			return Task.CompletedTask;
		});
	}
}

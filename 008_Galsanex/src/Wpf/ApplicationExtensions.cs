using System;

namespace System.Windows;

public static class ApplicationExtensions
{
	/// <summary>
	/// Queues the action on the application's UI thread and returns at once.
	/// </summary>
	public static void BeginInvokeOnUI(this Application application, Action action) =>
		application.Dispatcher.BeginInvoke(action);

	/// <summary>
	/// Runs the action on the application's UI thread and waits for it; on the UI thread it runs at once.
	/// </summary>
	public static void InvokeOnUI(this Application application, Action action) =>
		application.Dispatcher.Invoke(action);

	public static T InvokeOnUI<T>(this Application application, Func<T> action) =>
		application.Dispatcher.Invoke(action);

	/// <summary>
	/// The element's parent in the visual tree, when that parent is a framework element.
	/// </summary>
	public static FrameworkElement? GetVisualParent(this FrameworkElement element) =>
		System.Windows.Media.VisualTreeHelper.GetParent(element) as FrameworkElement;
}

using System;

namespace System.Windows;

public static class ApplicationExtensions
{
	/// <summary>
	/// Queues the action on the application's UI thread and returns at once.
	/// </summary>
	public static void BeginInvokeOnUI(this Application application, Action action) =>
		application.Dispatcher.BeginInvoke(action);
}

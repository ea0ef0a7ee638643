namespace AsyncAwaitBestPractices.MVVM
{
	public static class AsyncAwaitBestPracticesExtensions
	{
		/// <summary>
		/// Invalidates CanExecute().
		/// If a platform does not guarantee execution from the main thread, use this method.
		/// </summary>
		/// <param name="command">Command.</param>
		public static void InvalidateCanExecute(this IAsyncCommand command)
		{
			// A null command is ignored instead of throwing.
			if (command is null)
				return;

			// With no current System.Mvvm instance there is no UI dispatcher, so the event is
			// raised directly on the calling thread.
			if (System.Mvvm.Current is null)
			{
				command.RaiseCanExecuteChanged();
			}
			else
			{
				// Queued rather than run inline, so the caller returns before handlers run on the
				// UI thread.
				System.Mvvm.Current.BeginInvokeOnUI(command.RaiseCanExecuteChanged);
			}
		}

		/// <summary>
		/// Invalidates CanExecute().
		/// If a platform does not guarantee execution from the main thread, use this method.
		/// </summary>
		/// <param name="command">Command.</param>
		public static void InvalidateCanExecute<T>(this IAsyncCommand<T> command)
        {
			if (command is null)
				return;

            if (System.Mvvm.Current is null)
			{
				command.RaiseCanExecuteChanged();
			}
			else
			{
				System.Mvvm.Current.BeginInvokeOnUI(command.RaiseCanExecuteChanged);
			}
		}
	}
}

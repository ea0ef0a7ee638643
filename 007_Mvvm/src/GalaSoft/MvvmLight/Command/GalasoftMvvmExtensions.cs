using static System.Mvvm;

namespace GalaSoft.MvvmLight.Command
{
    public static class GalasoftMvvmExtensions
    {
        /// <summary>
        /// An explicit way to rasie `CanExecuteChange` and invalidate the `CanExecute` state of the command.
        /// Dispatches to main thread automatically.
        /// </summary>
        public static void InvalidateCanExecute(this RelayCommand command)
        {
            // A null command is ignored rather than rejected.
            if (command is null)
                return;

            // With no application registered there is no UI dispatcher, so the event is raised
            // synchronously on the calling thread. Otherwise it is queued to the UI thread.
            if (Current is null)
                command.RaiseCanExecuteChanged();
            else
                Current.BeginInvokeOnUI(() => command.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// An explicit way to rasie `CanExecuteChange` and invalidate the `CanExecute` state of the command.
        /// Dispatches to main thread automatically.
        /// </summary>
        public static void InvalidateCanExecute<T>(this RelayCommand<T> command)
        {
            if (command is null)
                return;

            // Same dispatch rule as the non-generic overload above.
            if (Current is null)
                command.RaiseCanExecuteChanged();
            else
                Current.BeginInvokeOnUI(() => command.RaiseCanExecuteChanged());
        }
    }
}

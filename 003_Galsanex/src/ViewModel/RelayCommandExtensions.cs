namespace CommunityToolkit.Mvvm.Input
{
    /// <summary>
    /// Re-evaluates whether a command can run, on the UI thread when an application is running.
    /// </summary>
    public static class RelayCommandExtensions
    {
        public static void InvalidateCanExecute(this IRelayCommand command)
        {
            var application = System.Mvvm.Current;
            if (application is not null)
            {
                application.BeginInvokeOnUI(command.NotifyCanExecuteChanged);
            }
            else
            {
                command.NotifyCanExecuteChanged();
            }
        }
    }
}

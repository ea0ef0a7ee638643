namespace CommunityToolkit.Mvvm.Input
{
    /// <summary>
    /// Re-evaluates whether a command can run, on the UI thread when an application is running; a command
    /// not created yet has nothing to re-evaluate.
    /// </summary>
    public static class RelayCommandExtensions
    {
        public static void InvalidateCanExecute(this IRelayCommand command)
        {
            var application = System.Mvvm.Current;
            if (command is null)
            {
                return;
            }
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

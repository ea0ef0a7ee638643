/*
 * A menu item that, when shown, loads a nested configuration view model, caches it and pushes it
 * inside a new configurations page on the navigator. IsLoading guards against overlapping shows.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Configuration
{
    public abstract class NestedConfigurationPageItem : ConfigurationItem
    {
        protected abstract Task<ConfigurationViewModel?> LoadNestedConfigurations();

        ConfigurationViewModel? _nestedConfigurationViewModel;


        protected NestedConfigurationPageItem(IConfigurationsPageNavigator configurationsNavigator)
        {
            ConfigurationsNavigator = configurationsNavigator;
        }
        

        public IConfigurationsPageNavigator ConfigurationsNavigator { get; }


        private AsyncRelayCommand? _showCommand;

        public AsyncRelayCommand ShowCommand => _showCommand ?? (_showCommand = new AsyncRelayCommand(Show));


        private bool _isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }


        private async Task Show()
        {
            // A second show that starts while the first is still loading or navigating is logged
            // and ignored.
            if (IsLoading)
            {
                ConfigurationsNavigator.Logger.LogWarning("{DisplayName} is already in the process of being shown", DisplayName);
                return;
            }

            try
            {
                IsLoading = true;

                // A null result is not cached, so LoadNestedConfigurations runs again on the next
                // show. A non-null result is reused for every later show.
                var nestedConfigurationViewModel = _nestedConfigurationViewModel ??= await LoadNestedConfigurations();
                if (_nestedConfigurationViewModel is not null)
                    await ConfigurationsNavigator.PushConfigurationPage(new ConfigurationsPageViewModel(ConfigurationsNavigator, [_nestedConfigurationViewModel]));
                else
                    Logger.LogDebug("{Name} did not load a nested configuration page", DisplayName);
            }
            finally
            {
                // Reset in finally so that a failed load or push does not leave the item refusing
                // to show.
                IsLoading = false;
            }
        }
    }
}

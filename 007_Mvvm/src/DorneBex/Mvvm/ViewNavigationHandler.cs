using System;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Mvvm.Core;

namespace DorneBex.Mvvm
{
    /// <summary>
    /// Connects the screen hub to a view host: show and hide requests sent through
    /// <see cref="ScreenChangerHub"/> are shown and hidden by the host. A request that comes
    /// without a view model gets one from the locator first. Disposing disconnects it.
    /// </summary>
    public sealed class ViewNavigationHandler : IDisposable
    {
        private readonly IViewNavigation _viewHost;
        private readonly IViewModelLocator _locator;
        private readonly ILogger<ViewNavigationHandler> _logger;

        public ViewNavigationHandler(IViewNavigation viewHost, IViewModelLocator locator, ILoggerFactory loggerFactory)
        {
            _viewHost = viewHost ?? throw new ArgumentNullException(nameof(viewHost));
            _locator = locator ?? throw new ArgumentNullException(nameof(locator));
            _logger = loggerFactory.CreateLogger<ViewNavigationHandler>();

            ScreenChangerHub.ShowScreenRequested += WhenShowScreenRequested;
            ScreenChangerHub.HideScreenRequested += WhenHideScreenRequested;
        }

        public void Dispose()
        {
            ScreenChangerHub.ShowScreenRequested -= WhenShowScreenRequested;
            ScreenChangerHub.HideScreenRequested -= WhenHideScreenRequested;
        }

        // The work is registered on the args, so the sender of the request awaits it and gets its errors.
        private async void WhenShowScreenRequested(object sender, ScreenRequestEventArgs e) =>
            await e.HandleAsync(() => ShowView(e.Request)).ConfigureAwait(false);

        private async void WhenHideScreenRequested(object sender, ScreenRequestEventArgs e) =>
            await e.HandleAsync(() => _viewHost.HideView(e.Request)).ConfigureAwait(false);

        private Task ShowView(ScreenRequest request)
        {
            if (request.ViewModel == null)
            {
                var message = request.Message;
                var viewModelType = message.GetViewModelType();
                request.ViewModel = _locator.GetFromKernel(viewModelType, message.ViewContext, message.NewInstance) as IViewModel
                    ?? throw new InvalidOperationException($"No view model of type {viewModelType.Name} for {message.GetType().Name}");
                _logger.LogDebug("Created {ViewModel} for {Screen}", viewModelType.Name, message.GetType().Name);
            }

            return _viewHost.ShowView(request);
        }
    }
}

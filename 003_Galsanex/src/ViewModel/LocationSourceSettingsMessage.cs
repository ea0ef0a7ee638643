/*
 * Requests the location source settings screen, either directly or from a URI route. It is modal
 * by default and switches to full-screen once a view model on Android or iOS is attached. Query
 * parameters from a route are URL-decoded and kept until the screen appears, then handed to the
 * view model. Each lifecycle callback forwards to the view model in a set order. Appearing runs
 * the base first, then the pending query, then the view model. Appeared runs the view model first,
 * then the base. A view model can cancel disappearing before the base runs.
 */
using System.Collections.Specialized;
using System.Net;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class LocationSourceSettingsMessage : ScreenChangeMessage<LocationSourceSettingsViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded query until the next OnAppearing. It is cleared there so a later reshow
    /// does not apply it again.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "LocationSourceSettings";

    public LocationSourceSettingsMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.Modal;
    }

    public Func<IConfigurationsPageNavigator, ConfigurationsPageViewModel>? RootPageCreator { get; set; }

    public bool IsTemporarilyHidden { get; set; }

    protected override void OnSetViewModel(LocationSourceSettingsViewModel? value)
    {
        // The platform is read from the attached view model. A null value leaves the screen modal.
        if (value?.Application.Platform is ApplicationPlatform.Android or ApplicationPlatform.iOS)
        {
            Type = ScreenRequestType.FullScreen;
        }
    }

    private LocationSourceSettingsMessage(Uri uri) : base(uri) { }

    public static LocationSourceSettingsMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var (key, value) in parameters)
        {
            // Values are URL-decoded one by one. NameValueCollection.Add appends to an existing
            // key instead of replacing it.
            nameValueCollection.Add(key, WebUtility.UrlDecode(value));
        }

        _query = nameValueCollection;
        // The query is also passed on at once, which reaches the view model only if one is already
        // attached; the stored copy is applied again at OnAppearing.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The stored query is applied before the view model's own OnAppearing, so the view model
        // sees the route parameters when it initializes.
        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }
        _query = null;
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base handler runs.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // If the view model sets Cancel, the method returns without calling the base, so the
            // screen stays.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        _ = cancelEventArgs.Cancel;
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // Before a view model is attached, only the base handling applies.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

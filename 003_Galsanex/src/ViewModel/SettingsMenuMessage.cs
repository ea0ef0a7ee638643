/*
 * Defines the screen request that opens the settings menu and can be reached by the route name
 * "SettingsMenu". Query parameters are URL-decoded into a collection that goes to the view model
 * right away and is also kept until the next OnAppearing, which applies it once and then clears
 * it. Lifecycle hooks pass each event to the view model. On appearing the base runs first, and on
 * appeared the view model runs first. On disappearing the view model can cancel, and then the base
 * step is skipped.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using System.Net;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class SettingsMenuMessage : ScreenChangeMessage<SettingsMenuViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Parameters waiting to be applied on the next OnAppearing; null means nothing is waiting.
    /// </summary>
    private NameValueCollection? _query;

    /// <summary>
    /// The main-screen request with no view context; the menu's handlers hide the menu first only
    /// when Type is ShowMain.
    /// </summary>
    public SettingsMenuMessage()
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.ShowMain;
    }

    private SettingsMenuMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Requests built from a URI keep the base constructor's Type, so they do not count as ShowMain
    /// here.
    /// </summary>
    public static SettingsMenuMessage Create(Uri uri)
    {
        return new SettingsMenuMessage(uri);
    }

    public string RouteName { get; } = "SettingsMenu";

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var parameter in parameters)
        {
            // Each value is decoded, so "a%20b" becomes "a b"; adding a key twice keeps both
            // values under that key.
            nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        _query = nameValueCollection;

        // If a view model already exists it gets the values now, and it gets them again from
        // _query on the next appearing.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }
        // Cleared after use so a later reshow does not apply the same parameters again.
        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // A cancel from the view model returns before the base step, so the screen stays up.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

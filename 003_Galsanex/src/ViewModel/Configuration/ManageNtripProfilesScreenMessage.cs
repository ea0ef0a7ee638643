using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Recipients of ScreenChangeMessage will transition the current screen of the App to that which
/// is described by the screen view model - the View that is constructed from this message.
/// </summary>
[ScreenMessage]
public class ManageNtripProfilesScreenMessage : ScreenChangeMessage<ManageNtripProfilesScreenViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "ManageNtripProfilesScreen";  

    public ManageNtripProfilesScreenMessage() : base(ViewContext.None)
    {
    }

    private ManageNtripProfilesScreenMessage(Uri uri) : base(uri)
    {
    }
    
    public static ManageNtripProfilesScreenMessage Create(Uri uri)
    {
        return new ManageNtripProfilesScreenMessage(uri);
    }

    /// <remarks>
    /// Local collection is necessary because view model will not exist when query attributes are applied.
    /// </remarks>
    private NameValueCollection? _query;

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new NameValueCollection();

        foreach (var param in parameters)
        {
            // Route values arrive URL-encoded; each is decoded once here, so a value like "a%20b"
            // reaches handlers as "a b".
            nameValueCollection.Add(param.Key, WebUtility.UrlDecode(param.Value));
        }
       
        // Kept so OnAppearing can replay the query once the view model exists; the call below may
        // reach no view model yet.
        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // The stored query is replayed at most once; clearing it afterwards keeps a later reshow
        // from handling stale parameters.
        if (_query is not null)
        {
            //must be called from this code path on a reload to ensure
            //the message is handled AFTER the view model is description creation
            ViewModel!.HandleQueryParameters(_query);
        }
        _query = null;
        // Runs after query handling so the view model appears with its parameters already applied.
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base class, the reverse of OnAppearing, so its
        // setup finishes before the base completes the transition.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // The view model can veto leaving the screen; when it sets Cancel, the base transition
            // is skipped entirely.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
                return;
        }
        
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // Null while the screen has not created its view model; the stored query covers that case.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.ViewModel; using DorneBex.Mvvm.ViewModel;

namespace Galsanex.ViewModel.Map;

/// Message to present the options for adding an offline map
public class AddOfflineMapMessage : ScreenChangeMessage<AddOfflineMapViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query;

    /// The route name for this message when used with the routing service
    public string RouteName => "AddOfflineMap";

    /// Create a new message to add or import an offline map
    public AddOfflineMapMessage(ISelectableLayerMapViewModel map) : base(ViewContext.None)
    {
        // The map is held so the dialog's commands can act on it after the dialog closes.
        Map = map;
        Type = ScreenRequestType.Show;
    }

    /// The map to add offline map layers to
    public ISelectableLayerMapViewModel Map { get; }

    /// The option the user chose in the dialog
    public AddOfflineMapResult Result { get; set; }

    /// Parses the message from the provided URI
    private AddOfflineMapMessage(Uri uri) : base(uri) { }

    /// <summary>
    /// Creates an instance of this message from the provided URI
    /// </summary>
    /// <param name="uri">The URI that matches to this message</param>
    /// <returns>An instance of this message initialized from the provided URI</returns>
    public static AddOfflineMapMessage Create(Uri uri) => new(uri);

    /// Called by the routing service, applies query attributes to this message
    /// <param name="parameters">Q collection of key value pairs of parsed values from the URI's query</param>
    public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        // Values are URL-decoded before they are stored.
        foreach (var parameter in parameters) { query.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value)); }

        // The query is stored so it can be applied again in OnAppearing, since ViewModel may be
        // null at this point.
        _query = query;
        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The query is applied once and then dropped, so a reshow does not apply it again.
        if (_query is not null) { ViewModel.HandleQueryParameters(_query); }
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // The view model is notified before the base tears down.
        if (ViewModel is not null) { await ViewModel.OnDisappeared(this).ConfigureAwait(false); }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // A cancel from the view model stops the base disappearing step from running.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel) { return; }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    /// <summary>
    /// The option the user chose; None is also set after a failed import.
    /// </summary>
    public enum AddOfflineMapResult
    {
        None,
        Download,
        Import,
        Manage
    }
}

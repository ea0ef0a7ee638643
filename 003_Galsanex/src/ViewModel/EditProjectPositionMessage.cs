/*
 * Carries the storage entry and any current coordinates into the position editor, and passes the
 * screen lifecycle and route query parameters on to its view model. A message built with values is
 * marked as a Replace request. One made from a route URI through Create gets its parameters from
 * ApplyQueryAttributes, which keeps them until OnAppearing hands them to the view model and clears
 * them. Each lifecycle override awaits the view model and the base in a fixed order, and the view
 * model reports a successful save back through Saved.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class EditProjectPositionMessage : ScreenChangeMessage<EditProjectPositionViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded parameters held between ApplyQueryAttributes and the next OnAppearing; null once
    /// they have been delivered.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "EditProjectPosition";

    public EditProjectPositionMessage(LocalStorageInfo storageInfo, double? currentLatitude, double? currentLongitude) : base(ViewContext.None)
    {
        StorageInfo = storageInfo;
        CurrentLatitude = currentLatitude;
        CurrentLongitude = currentLongitude;

        Type = ScreenRequestType.Replace;
    }

    public LocalStorageInfo StorageInfo { get; }

    public double? CurrentLatitude { get; }

    public double? CurrentLongitude { get; }

    /// <summary>
    /// Set by the view model only after the location update succeeds, so a caller can tell a save
    /// from a plain close.
    /// </summary>
    public bool Saved { get; set; }

    private EditProjectPositionMessage(Uri uri) : base(uri)
    {
    }

    public static EditProjectPositionMessage Create(Uri uri)
    {
        return new EditProjectPositionMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();

        foreach (var item in parameters)
        {
            // Values are URL-decoded here, so handlers further on get plain text; a repeated key
            // adds a second value under the same name.
            query.Add(item.Key, System.Net.WebUtility.UrlDecode(item.Value));
        }

        _query = query;

        // Applied at once for a view model that already exists, and also kept in _query for
        // OnAppearing in case it does not.
        HandleQueryParameters(query);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // On appear the view model runs before the base, the reverse of the order in OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // The view model may set Cancel; returning early then means the base never sees a
            // cancelled disappearance.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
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

/*
 * Describes a request to show ManageGeoidsViewModel as a modal popover, built either directly or
 * from a route URI. Query parameters arrive through ApplyQueryAttributes, are URL-decoded, and are
 * held until the screen appears, when they are handed to the view model. Each lifecycle override
 * forwards its event to the view model. A view model that cancels disappearing stops the base
 * handling.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class ManageGeoidsMessage : ScreenChangeMessage<ManageGeoidsViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds query parameters between ApplyQueryAttributes and OnAppearing, while the view model
    /// may not exist yet.
    /// </summary>
    private System.Collections.Specialized.NameValueCollection? _query;

    public string RouteName { get; } = "ManageGeoids";

    public ManageGeoidsMessage()
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.ModalPopover;
    }

    public bool IsSelectionMode { get; init; }

    public string? SelectedGeoidModelId { get; set; }

    public string? SelectedGeoidModelName { get; set; }

    /// <summary>
    /// Used by Create for routed navigation. It sets the same modal popover type as the public
    /// constructor.
    /// </summary>
    private ManageGeoidsMessage(Uri uri) : base(uri)
    {
        Type = ScreenRequestType.ModalPopover;
    }

    public static ManageGeoidsMessage Create(Uri uri)
    {
        return new ManageGeoidsMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nvc = new System.Collections.Specialized.NameValueCollection();
        foreach (var kvp in parameters)
        {
            // Values are decoded before they are stored, so a%20b, for example, reaches the
            // handlers as "a b".
            nvc.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }
        _query = nvc;
        // If ViewModel is still null, the override below passes the query only to the base, and
        // OnAppearing delivers it to the view model later. If ViewModel already exists, it
        // receives the query here and again on appearing.
        HandleQueryParameters(nvc);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // Handle query parameters now that ViewModel is available
        if (_query != null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }
        // Clearing the stored query means a later reshow does not apply it again.
        _query = null; // Clear after handling

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    /// <summary>
    /// The order is reversed from OnAppearing: here the view model runs before the base.
    /// </summary>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel!.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model cancels, the base disappearing step is skipped and the screen
            // stays.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

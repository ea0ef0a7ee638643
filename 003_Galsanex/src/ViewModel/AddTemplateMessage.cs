using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// Opens the add-template screen as a modal and returns the chosen ProjectTemplate in Result, which
/// only code in the same assembly can set. Route query values are URL-decoded, handed on at once
/// and kept in _query, which OnAppearing replays once to the view model and then clears. Lifecycle
/// events go to the view model in the same order as for AddDatabaseMessage, and a cancel while
/// disappearing skips the base step.
/// </summary>
[ScreenMessage]
public class AddTemplateMessage : ScreenChangeMessage<AddTemplateViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "AddTemplate";

    /// <summary>
    /// Holds decoded query values until the next OnAppearing, then is cleared so they apply only
    /// once.
    /// </summary>
    private NameValueCollection? _query;

    public AddTemplateMessage()
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.ShowNoResult;
        Animation = AnimationType.Modal;
    }

    public ProjectTemplate? Result { get; internal set; }

    /// <summary>
    /// Used only by Create; it does not set the modal animation, the request type or Result.
    /// </summary>
    private AddTemplateMessage(Uri uri)
        : base(uri)
    {
    }

    public static AddTemplateMessage Create(Uri uri) => new AddTemplateMessage(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var item in parameters)
        {
            // Values are URL-decoded, so "%20" and "+" become spaces.
            nameValueCollection.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        _query = nameValueCollection;
        // The view model may not be attached yet; the stored copy covers that case in OnAppearing.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        // The base step completes before the view model sees the query or its OnAppearing call.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        // The view model is notified before the base here, the reverse of the appearing order.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // Guarded because no view model may have been attached.
        if (ViewModel != null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // A cancel set by the view model keeps the base from running, so the screen stays up.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        // Forwarded only when a view model is attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

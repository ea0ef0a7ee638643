/*
 * Opens the add-database screen, carries its input (a folder path and an import source) and its
 * output (a result, the next setup message and a new database path), and forwards screen lifecycle
 * events to its view model. Route query values come in through ApplyQueryAttributes, are
 * URL-decoded, handed to the view model at once and also kept in _query. OnAppearing replays
 * _query once and then clears it. The base runs first on appearing, but last on appeared,
 * disappeared and disappearing, and a cancel from the view model stops the base disappearing step.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class AddDatabaseMessage : ScreenChangeMessage<AddDatabaseViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "AddDatabase";

    /// <summary>
    /// Decoded query values kept from ApplyQueryAttributes until the next OnAppearing. They are
    /// cleared after one use, so a later show without new attributes does not apply them again.
    /// </summary>
    private NameValueCollection? _query;

    public AddDatabaseMessage(string? folderPath = null)
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.ShowNoResult;
        FolderPath = folderPath;
    }

    public NewDatabaseSetupMessage? ContinuationResult { get; set; }

    public string? FolderPath { get; }

    public string? NewDatabasePath { get; set; }

    public NewDatabaseResult? Result { get; set; }

    public FilePath? ImportSource { get; set; }

    /// <summary>
    /// Used only by Create. FolderPath is get-only and set only in the public constructor, so it
    /// stays null on this path.
    /// </summary>
    private AddDatabaseMessage(Uri uri)
        : base(uri)
    {
    }

    public static AddDatabaseMessage Create(Uri uri) => new AddDatabaseMessage(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var item in parameters)
        {
            // Each value is URL-decoded before it is stored, so "My%20Folder" is stored as "My
            // Folder" and "+" becomes a space.
            nameValueCollection.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        _query = nameValueCollection;
        // ViewModel may not exist yet; the override below skips it when it is null, and the stored
        // copy reaches it later in OnAppearing.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        // The base step finishes before the view model gets the stored query and its own
        // OnAppearing call.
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
        // The view model's OnAppeared runs before the base's, the reverse of the appearing order.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // Null-checked because the screen can disappear without a view model having been attached.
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

            // If the view model set Cancel, the base disappearing step is skipped entirely, so the
            // screen is not taken down.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        // Query values go to the base first, then to the view model when one is attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

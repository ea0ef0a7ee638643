/*
 * Describes a push navigation to the new-database setup screen, carrying either a default name and
 * folder or an existing storage entry to edit, plus result fields the screen can fill. When the
 * screen is routed by URI, query parameters are decoded, stored and handed to the view model once
 * it appears. Each lifecycle override forwards to both the base class and the view model in a set
 * order. A cancel from the view model during disappearing stops the base step.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

namespace Galsanex.ViewModel;


[ScreenMessage]
public class NewDatabaseSetupMessage : ScreenChangeMessage<NewDatabaseSetupViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Query kept from routing until the next appearance, then cleared.
    /// </summary>
    NameValueCollection? _query;
    public string RouteName => "NewDatabaseSetup";
    
    public NewDatabaseSetupMessage(string? defaultName = null, string? folderPath = null) : base(ViewContext.None)
    {
        Type = ScreenRequestType.Navigation;
        Animation = AnimationType.Push;
        DatabaseName = defaultName;
        FolderPath = folderPath;
    }

    /// <summary>
    /// In edit mode FolderPath stays null and the name comes from the entry.
    /// </summary>
    public NewDatabaseSetupMessage(LocalStorageInfo info) : base(ViewContext.None)
    {
        DatabaseName = info.Name;
        ProjectToEdit = info;
        Type = ScreenRequestType.Navigation;
        Animation = AnimationType.Push;
    }

    public string? FolderPath { get; }
    public LocalStorageInfo? ProjectToEdit { get; }
    public string? DatabaseName { get; }
    public LocalStorageInfo? ResultInfo { get; set; }

    public bool CreateEmpty { get; set; }

    public FilePath? ImportSource { get; set; }

    /// <summary>
    /// URI route; Create exposes it, and query values arrive later through ApplyQueryAttributes.
    /// </summary>
    NewDatabaseSetupMessage(Uri uri) : base(uri)
    {
    }
    
    public static NewDatabaseSetupMessage Create(Uri uri)
    {
        return new NewDatabaseSetupMessage(uri);
    }

    /// <summary>
    /// Duplicate keys are merged under one key by NameValueCollection.Add, and values are
    /// URL-decoded, so %20 becomes a space.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();

        foreach (var p in parameters)
        {
            query.Add(p.Key, WebUtility.UrlDecode(p.Value));
        }

        _query = query;
        HandleQueryParameters(query);
    }

    /// <summary>
    /// The stored query is applied after the base step and then cleared, so a later reshow does not
    /// apply it again unless new attributes arrive.
    /// </summary>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
            ViewModel.HandleQueryParameters(_query);

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <summary>
    /// The view model handles this event before the base does, the reverse of the order in
    /// OnAppearing.
    /// </summary>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <summary>
    /// If the view model sets Cancel, returning early skips the base disappearing step.
    /// </summary>
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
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
        // The null check covers calls made before a view model is attached, which is why the query
        // is also replayed in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

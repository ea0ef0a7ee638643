using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>Message for creating a new subsection tab.</summary>
[ScreenMessage]
public class NewSubsectionTabMessage : ScreenChangeMessage<NewSubsectionTabViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query;

    public string RouteName { get; } = "NewSubsectionTab";

    public NewSubsectionTabMessage(RecordType recordTypeToAddSubsectionTo) : base(ViewContext.None)
    {
        RecordTypeToAddSubsectionTo = recordTypeToAddSubsectionTo;
        // A request made from a record type opens as a new root screen.
        Type = ScreenRequestType.NewRootScreen;
    }

    /// <summary>The record type this subsection tab is being added to.</summary>
    public RecordType RecordTypeToAddSubsectionTo { get; }

    /// <summary>The type of subsection selected.</summary>
    public SubsectionType? SelectedSubsectionType { get; set; }

    /// <summary>Whether the subsection is a new record type (vs. existing).</summary>
    public bool? IsSubsectionANewRecordType { get; set; }

    /// <summary>The new subsection field, if being created.</summary>
    public RecordTypeTrait NewSubsectionField { get; set; }

    /// <summary>Private constructor for create-by-uri pattern.</summary>
    private NewSubsectionTabMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>Creates the view request based on the URI.</summary>
    public static NewSubsectionTabMessage Create(Uri uri)
    {
        // A request made from a URI carries no record type, so RecordTypeToAddSubsectionTo stays
        // null.
        return new NewSubsectionTabMessage(uri);
    }

    /// <summary>Applies query string attributes from the URI.</summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var item in parameters)
        {
            // Values are URL-decoded before storing, so the screen logic always sees plain text,
            // never escaped text.
            query.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }
        if (ViewModel == null)
        {
            _query = query;
        }
        // Also forwarded now; if the view model already exists it receives them at once, otherwise
        // the stored copy is replayed on appearing.
        HandleQueryParameters(query);
    }

    /// <summary>Called when the view is appearing - invoke async wiring on view model.</summary>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            // Parameters stored before the view model existed are replayed here once the screen
            // appears, so values that arrived early still reach it.
            ViewModel.HandleQueryParameters(_query);
        }
        // Cleared so the same parameters are not handed to the view model again when the screen is
        // shown once more.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <summary>Called when the view has appeared - invoke async wiring on view model.</summary>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model runs its appeared logic before the base handler, which is the reverse of
        // the appearing order.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <summary>Called when the view has disappeared.</summary>
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // The view model may be null if the screen goes away before it was created.
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <summary>Called when the view is about to disappear.</summary>
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A view model that sets Cancel stops the disappearing step here, and the base handler
            // is skipped.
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

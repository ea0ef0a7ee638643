/*
 * Navigation message that opens the condition editor as a pop-up sliding in from the right,
 * carrying the record type and an optional existing condition trait, with Result for the caller to
 * read after hiding. A second path builds it from a URI under the "RecordTypeConditionEditor"
 * route: query values are URL-decoded, applied at once, and kept until the screen appears so the
 * view model receives them too. The sealed lifecycle overrides forward each event to the view
 * model in a fixed order. On appearing and disappeared, base runs after the view model. On
 * appearing and appeared, the view model runs after base. A cancel from the view model while
 * disappearing stops the base handler.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Net = System.Net;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

[ScreenMessage]
public class RecordTypeConditionEditorMessage : ScreenChangeMessage<RecordTypeConditionEditorViewModel>,
    IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded query from ApplyQueryAttributes until the next OnAppearing, which passes
    /// it to the view model and clears it.
    /// </summary>
    private NameValueCollection _query;

    /// <summary>
    /// Constructor for navigating to the condition editor for a record type.
    /// </summary>
    public RecordTypeConditionEditorMessage(
        RecordType recordType,
        RecordTypeTrait conditionToEdit = null) : base(ViewContext.None)
    {
        RecordType = recordType;

        ConditionToEdit = conditionToEdit;

        Type = ScreenRequestType.PopUp;
        Animation = AnimationType.Right;
    }

    /// <summary>
    /// RecordType the condition is based on
    /// </summary>
    public RecordType RecordType { get; }
    /// <summary>
    /// Null means a new condition; the view model then starts on the add step instead of the
    /// overview step.
    /// </summary>
    public RecordTypeTrait ConditionToEdit { get; }

    /// <summary>
    /// Populated when the condition is successful and <see cref="ScreenChangeMessage.Hide"/> is requested.
    /// </summary>
    public RecordTypeTrait Result { get; set; }

    public string RouteName { get; } = "RecordTypeConditionEditor";

    /// <summary>
    /// Route-based constructor: RecordType and ConditionToEdit stay null, and Type and Animation
    /// are not set here.
    /// </summary>
    private RecordTypeConditionEditorMessage(Uri uri) : base(uri)
    {
    }

    public static RecordTypeConditionEditorMessage Create(Uri uri) => new(uri);


    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var collection = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            // Each value is URL-decoded, for example "a%20b+c" becomes "a b c".
            collection.Add(kvp.Key, Net.WebUtility.UrlDecode(kvp.Value));
        }

        _query = collection;

        // ViewModel may not exist yet at this point, so the collection is also kept in _query for
        // OnAppearing.
        HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // Query values go to the view model after base OnAppearing and before its own OnAppearing.
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared even when it was null, so a later reshow does not resend the same query.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model's OnAppeared, which picks and loads the first step, runs before base
        // OnAppeared.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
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
        bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model set Cancel, base OnDisappearing is skipped and the screen stays.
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

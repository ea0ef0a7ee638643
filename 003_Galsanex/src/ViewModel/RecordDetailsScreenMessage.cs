using System.Collections.Specialized;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
///   Screen key for entity details within detailed record exploration.
/// </summary>
/// <seealso cref="ScreenChangeMessage{TViewModel, TSelf}"/>
[ScreenMessage]
public class RecordDetailsScreenMessage : ScreenChangeMessage<RecordDetailsScreenViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query = null!;

    public string RouteName { get; } = "RecordDetailsScreen";

    /// <summary>
    /// Opens as a forward navigation with a present animation.
    /// </summary>
    public RecordDetailsScreenMessage(Record record) : base(ViewContext.None)
    {
        Record = record;
        Type = ScreenRequestType.Forward;
        Animation = AnimationType.Present;
    }

    /// <summary>
    ///   Gets or sets to the previous details screen
    /// </summary>
    public RecordDetailsScreenMessage? BackStackMessage { get; set; }

    /// <summary>
    ///   Optional filter applied to the relationships collection. If not specified all relationships are returned.
    /// </summary>
    public LinkTraitData? FilteredRelationships { get; set; }

    public Record Record { get; }

    public bool PreventNonModalNavigation { get; set; }

    /// <summary>
    /// This constructor leaves Record unset even though it is declared non-nullable.
    /// </summary>
    private RecordDetailsScreenMessage(Uri uri) : base(uri)
    {
    }

    public static RecordDetailsScreenMessage Create(Uri uri) => new(uri);

    /// <summary>
    ///   Decodes the specified parameter dictionary and applies the query attributes to the current instance.
    /// </summary>
    /// <param name="parameters">
    ///   A dictionary containing key-value pairs representing query attributes to apply. Keys and values must be strings.
    ///   Cannot be null.
    /// </param>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Values are URL-decoded once here, and keys are copied as given. If a key repeats,
        // NameValueCollection joins the values with commas.
        var query = new NameValueCollection();
        foreach (var pair in parameters)
        {
            query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }
        _query = query;

        // The view model may still be null here, so the same collection is also kept in _query and
        // handed over again on appearing.
        HandleQueryParameters(query);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // Parameters saved by ApplyQueryAttributes are only passed on once the view model exists,
        // after the base appearing step.
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
        // Cleared even when it was already null, so a reshow does not pass the same parameters to
        // the view model a second time.
        _query = null!; // mark as "consumed"

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base appeared step, which is the reverse of the
        // appearing order.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow,
        System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model cancels, the base disappearing step is skipped, so the screen
            // stays shown.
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

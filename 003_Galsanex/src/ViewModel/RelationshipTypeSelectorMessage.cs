using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

namespace Galsanex.ViewModel;

/// <summary>
///  Message for Getting Relationship to add
/// </summary>
[ScreenMessage]
public class RelationshipTypeSelectorMessage : ScreenChangeMessage<RelationshipTypeSelectorViewModel>, IRoutableScreenRequest
{
    #region Fields

    /// <summary>
    /// Holds queryparameters that come from deep linking so we can execute them when the appropriate time comes
    /// </summary>
    private NameValueCollection? _query;

    #endregion Fields
    #region Properties
    /// <inheritdoc />
    public string? RouteName { get; } = "RelationshipTypeSelector";

    #endregion Properties
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="RelationshipTypeSelectorMessage"/> class.
    /// </summary>
    public RelationshipTypeSelectorMessage() : base(ViewContext.None)
    {
        // The selector shows as a faded dialog with no view context.
        Type = ScreenRequestType.Dialog;
        Animation = AnimationType.FadeInOut;
    }

    public bool? FindExisting { get; set; }

    /// <summary>
    ///  Used to support deep linking and routing via  Uri
    /// </summary>
    /// <param name="uri">Uri presented from caller</param>
    private RelationshipTypeSelectorMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Static method so that deep linking can create this class from its Uri
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    public static RelationshipTypeSelectorMessage Create(Uri uri)
    {
        return new RelationshipTypeSelectorMessage(uri);
    }

    /// <summary>
    /// Accepts a dictionary of parameters (possibly) from deep linking,
    /// decodes the values and applies them to this page.
    /// </summary>
    /// <param name="parameters"></param>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        // Values are URL-decoded here, so the view model receives plain text.
        foreach (var kvp in parameters)
        {
            query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        // The query is also kept so it can be applied again when the screen appears, after the
        // view model exists.
        _query = query;
        HandleQueryParameters(query);
    }

    #endregion Constructors
    #region Methods

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);

        // The stored query is used once and then cleared, so a reshow does not apply it again.
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel.OnAppearing(this)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base, the reverse of the order used in
        // OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this)
                .ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs)
                .ConfigureAwait(false);
            // When the view model cancels, the base disappearing step is skipped, so the screen
            // stays open.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
            .ConfigureAwait(false);
    }

    #endregion Methods
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

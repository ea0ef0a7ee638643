using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// Routable screen to request to reset a user password.
public class ResetPasswordMessage : ScreenChangeMessage<ResetPasswordViewModel>, IRoutableScreenRequest
{
    /// The query parameters waiting to be applied to the view model
    private NameValueCollection _query;

    /// Creates a new message instance initialized to be a request to show
    public ResetPasswordMessage() : base(ViewContext.None) => Type = ScreenRequestType.Show;

    /// The username that is performing the password reset
    public string Username { get; set; }

    /// Parses the message from the provided URI
    private ResetPasswordMessage(Uri uri) : base(uri) { }

    /// Creates an instance of this message from the provided URI
    /// <param name="uri">The URI that matches to this message</param>
    /// <returns>An instance of this message initialized from the provided URI</returns>
    public static ResetPasswordMessage Create(Uri uri) => new(uri);

    /// The route name for this message when used with the routing service
    public string RouteName => "ResetPassword";

    /// Called by the routing service, applies query attributes to this message
    /// <param name="parameters">Q collection of key value pairs of parsed values from the URI's query</param>
    public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
    {
        // The values are URL-decoded here, so consumers of the collection get plain text.
        var query = new NameValueCollection();
        foreach (var parameter in parameters) { query.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value)); }

        // The query is kept so it can be applied again in OnAppearing, since ViewModel may still
        // be null at this point and the forwarding call below would then do nothing.
        _query = query;
        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The stored query is applied once and then cleared, so a later reshow does not apply the
        // same query again.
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
        // Teardown runs in reverse order: the view model is notified first, then the base.
        if (ViewModel is not null) { await ViewModel.OnDisappeared(this).ConfigureAwait(false); }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // If the view model cancels, the base disappearing step is skipped entirely, and the
            // screen stays shown.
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
}

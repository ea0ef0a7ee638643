/*
 * Screen-change message that shows the user account menu view model, wrapped in a window, under
 * the route name "UserAccountMenu". It is created either directly or from a route Uri through
 * Create. Query parameters from ApplyQueryAttributes are URL-decoded, handed to the base and any
 * existing view model, and kept until OnAppearing pushes them into the view model. Lifecycle steps
 * are forwarded to the view model, before the base except in OnAppearing, and a view model that
 * cancels disappearing stops the base step.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class UserAccountMenuMessage : ScreenChangeMessage<UserAccountMenuViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "UserAccountMenu";

    /// <summary>
    /// Only the parameterless constructor asks for a window; the Uri constructor leaves the request
    /// type as the base sets it.
    /// </summary>
    public UserAccountMenuMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.WrapInWindow;
    }

    private UserAccountMenuMessage(Uri uri) : base(uri)
    {
    }

    private NameValueCollection? _query;

    public static UserAccountMenuMessage Create(Uri uri)
    {
        return new UserAccountMenuMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var item in parameters)
        {
            // Values are URL-decoded, so "a%20b" arrives as "a b"; keys are used as given.
            query.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        // Kept so OnAppearing can push the parameters into the view model, which may still be null
        // at this point.
        _query = query;
        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // Push the query parameters into the view model if we received them.
        // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }

        // Cleared so a reshow does not replay the same parameters.
        _query = null;

        // `OnAppearing` may want to react to the query parameters, so invoke after we've handled
        // query parameters in the case of data bindings.
        // Pass `this` since `args` may have been disposed.
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        // Pass `this` since `args` may have been disposed.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        // The base step follows the view model here, the reverse of OnAppearing.
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        // ViewModel may be null on the way out, in which case only the base step runs.
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancelling view model stops the base disappearing step, keeping the screen.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // The view model gets the parameters only if it already exists; otherwise they reach it
        // from the stored query in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

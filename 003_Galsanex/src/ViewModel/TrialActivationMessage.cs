/*
 * Screen-change message that shows the trial activation view model, wrapped in a window, under the
 * route name "TrialActivation". It is built either from a target product or, through Create, from
 * a route Uri. Query parameters arrive through ApplyQueryAttributes, are URL-decoded and handed to
 * the base and any existing view model, then kept so OnAppearing can push them into the view
 * model. The lifecycle overrides forward each step to the view model, which runs after the base on
 * appearing and before it on the other three steps.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class TrialActivationMessage : ScreenChangeMessage<TrialActivationViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "TrialActivation";
    public TargetProduct TargetProduct { get; }

    /// <summary>
    /// Only this constructor sets TargetProduct and the window request type; the Uri path leaves
    /// TargetProduct at its default and the type as the base sets it.
    /// </summary>
    public TrialActivationMessage(TargetProduct targetProduct) : base(ViewContext.None)
    {
        Type = ScreenRequestType.WrapInWindow;
        TargetProduct = targetProduct;
    }

    private TrialActivationMessage(Uri uri) : base(uri)
    {
    }

    private NameValueCollection? _query;

    public static TrialActivationMessage Create(Uri uri)
    {
        return new TrialActivationMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var trialQuery = new NameValueCollection();
        foreach (var item in parameters)
        {
            // Each value is URL-decoded, so "a%20b" becomes "a b"; keys are used as given.
            trialQuery.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        // Kept so OnAppearing can hand the parameters to the view model, which may still be null
        // when they arrive.
        _query = trialQuery;
        HandleQueryParameters(trialQuery);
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

        // Cleared after use so a reshow does not apply the same parameters again.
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
        // ViewModel may be null on the way out, in which case only the base step runs.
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
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A view model that cancels stops the base disappearing step, so the screen stays.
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
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

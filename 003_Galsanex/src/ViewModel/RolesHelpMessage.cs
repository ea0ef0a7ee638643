/*
 * A screen-change message that routes to the roles help screen and passes its lifecycle events to
 * the screen's view model. Routing query parameters are URL-decoded into a NameValueCollection and
 * handled at once. They are also held until the next OnAppearing, which hands them to the view
 * model and then clears them. The appearing and appeared steps run the base and the view model in
 * a fixed order. When the view model sets Cancel while disappearing, the base disappearing step is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class RolesHelpMessage : ScreenChangeMessage<RolesHelpViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// The decoded query waiting for the next OnAppearing; null means nothing is pending.
    /// </summary>
    private System.Collections.Specialized.NameValueCollection _query;

    public string RouteName { get; } = "RolesHelp";

    /// <summary>
    /// Initializes a new instance of the RolesHelpMessage class.
    /// </summary>
    public RolesHelpMessage()
        : base(ViewContext.None)
    {
        // Only the parameterless constructor sets Replace; the URI constructor keeps whatever the
        // base sets.
        Type = ScreenRequestType.Replace;
    }

    private RolesHelpMessage(Uri uri)
        : base(uri)
    {
    }

    public static RolesHelpMessage Create(Uri uri)
    {
        return new RolesHelpMessage(uri);
    }

    /// <summary>
    /// Each value is URL-decoded, so "a%20b" and "a+b" both become "a b"; keys are copied
    /// unchanged.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValues = new System.Collections.Specialized.NameValueCollection();
        foreach (var kv in parameters)
            nameValues.Add(kv.Key, System.Net.WebUtility.UrlDecode(kv.Value));

        _query = nameValues;
        // This passes the query on right away; the view model may not exist yet, so the stored
        // copy is applied again on appearing.
        HandleQueryParameters(nameValues);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The pending query reaches the view model before its own OnAppearing runs. Clearing it
        // afterwards stops a reshow from applying it a second time.
        if (_query != null)
        {
            base.ViewModel.HandleQueryParameters(_query);
        }
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Here the view model runs before the base, the reverse of the appearing order.
        await base.ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // Only the disappearing steps guard against a missing view model.
        if (base.ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost,
                                                        IViewModel viewModel,
                                                        bool isReshow,
                                                        CancelEventArgs cancelEventArgs)
    {
        if (base.ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model cancels, the method returns with Cancel still set and
            // base.OnDisappearing never runs.
            if (cancelEventArgs.Cancel)
                return;
        }

        // ReSharper disable once MethodHasAsyncOverload
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        _ = cancelEventArgs.Cancel;
    }

    /// <summary>
    /// The base handles the parameters first; the null-conditional call skips the view model when
    /// none is attached yet.
    /// </summary>
    protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ReSharper disable once ConstantNullCoalescingCondition
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

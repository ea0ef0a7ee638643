/*
 * Shows the custom key dialog as a modal screen and links its lifecycle to a
 * CustomKeyConfigurationViewModel. Deep-link query values from ApplyQueryAttributes are
 * URL-decoded and stored, then handed to the view model on appearing and cleared. Each lifecycle
 * override calls the view model's matching hook, running it before or after the base step as
 * needed. During disappearing, the view model can cancel, and then the base step is skipped. The
 * view model sets the Delete flag before hiding, so whoever listens for Hidden can tell a deletion
 * from a normal close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class CustomKeyConfigurationMessage : ScreenChangeMessage<CustomKeyConfigurationViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the query from ApplyQueryAttributes until OnAppearing passes it on, then is set to
    /// null so a reshow does not apply it again.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "CustomKeyConfiguration";

    /// <summary>
    /// Wraps an existing view model, as the view model's ShowDialog does when it has no message
    /// yet; the request is always modal.
    /// </summary>
    public CustomKeyConfigurationMessage(CustomKeyConfigurationViewModel viewmodel) : base(viewmodel, ViewContext.None)
    {
        Type = ScreenRequestType.Modal;
    }

    /// <summary>
    /// Used by the control's add flow, which reads ViewModel from this message once it is hidden.
    /// </summary>
    public CustomKeyConfigurationMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.Modal;
    }

    /// <summary>
    /// Set by the view model's Delete before Hide, so the control's Hidden handler skips adding the
    /// key.
    /// </summary>
    public bool Delete { get; set; }

    /// <summary>
    /// Unlike the other constructors, this one leaves Type at the base's value; it is reached only
    /// through Create.
    /// </summary>
    private CustomKeyConfigurationMessage(Uri uri) : base(uri)
    {
    }

    public static CustomKeyConfigurationMessage Create(Uri uri) => new(uri);

    #region IRoutableScreenRequest Implementation
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var pair in parameters)
        {
            // Each value is URL-decoded, so "a%20b" is stored as "a b".
            query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }
        _query = query;
        // Also forwards the query to the view model right away if one is attached, in addition to
        // the pass in OnAppearing.
        HandleQueryParameters(query);
    }
    #endregion

    #region Lifecycle methods
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base appearing step runs before the view model gets the stored query and its own
        // appearing hook.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The order here is the reverse of appearing: the view model hook runs first, then the
        // base.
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model sets Cancel, the base disappearing step does not run.
            if (cancelEventArgs.Cancel) return;
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        _ = cancelEventArgs.Cancel;
    }
    #endregion

    #region Navigation deep linking methods
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
    #endregion
}

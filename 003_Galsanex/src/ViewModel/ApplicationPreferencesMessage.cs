/*
 * Carries a request to show the preferences screen and passes navigation lifecycle events and URL
 * query parameters on to its view model. ApplyQueryAttributes URL-decodes the incoming values into
 * a NameValueCollection and handles it at once. It also keeps the collection in _query until
 * OnAppearing gives it to the view model once and then clears it. On appearing the base class runs
 * before the view model. On appeared, disappeared and disappearing the view model runs first. A
 * cancel set by the view model while disappearing skips the base call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

/// <summary>
/// Screen request message for picking the application's preferences.
/// </summary>
[ScreenMessageAttribute]
public class ApplicationPreferencesMessage : ScreenChangeMessage<ApplicationPreferencesViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "ApplicationPreferences";

    /// <summary>
    /// Constructor.
    /// </summary>
    public ApplicationPreferencesMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.Request;
    }

    /// <summary>
    /// Handles updating the message type for the incoming ViewModel
    /// </summary>
    /// <param name="value"></param>
    protected override void OnSetViewModel(ApplicationPreferencesViewModel value)
    {
        // On Windows or Mac the request becomes a Replace instead of the constructor's default
        // Request. A null value or any other platform leaves Type unchanged.
        if(value?.Application.Platform is ApplicationPlatform.Windows or ApplicationPlatform.Mac)
        {
            Type = ScreenRequestType.Replace;
        }
    }

    /// <summary>
    /// Holds the decoded query between ApplyQueryAttributes and the next OnAppearing; null when
    /// nothing is pending.
    /// </summary>
    private NameValueCollection _query;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="uri"></param>
    ApplicationPreferencesMessage(Uri uri) : base(uri)
    {
    }

    public static ApplicationPreferencesMessage Create(Uri uri)
    {
        return new ApplicationPreferencesMessage(uri);
    }

    /// <summary>
    /// Apply query parameters as named-parameter pairs whose values are encoded values.
    /// </summary>
    /// <param name="parameters"></param>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nv = new NameValueCollection();

        foreach (KeyValuePair<string, string> parameter in parameters)
        {
            // For example, "a%20b" and "a+b" both decode to "a b" before they are stored.
            nv.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        _query = nv;
        // If the view model is already set, it receives the parameters here and again in
        // OnAppearing from the stored copy.
        HandleQueryParameters(nv);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared so that a later reshow does not apply the same parameters again.
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // A cancel from the view model returns before base.OnDisappearing runs.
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
        // The null check covers query attributes that arrive before any view model is assigned;
        // then only the base handles them.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

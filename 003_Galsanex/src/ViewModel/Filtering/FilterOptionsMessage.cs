/*
 * Carries the filter options screen through navigation, either built with a parent search view
 * model or rebuilt from a URI under the route name "FilterOptions". Query parameters are
 * URL-decoded, handed to the view model, and kept until the screen appears so they are applied
 * again then. Each lifecycle step forwards to the view model in a fixed order relative to the base
 * handling.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

namespace Galsanex.ViewModel.Filtering;

[ScreenMessage]
public class FilterOptionsMessage : ScreenChangeMessage<FilterOptionsViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query;

    public string RouteName { get; } = "FilterOptions";
    
    public FilterOptionsMessage(ISearchViewModel parent, FilterOptionsViewModel viewModel) : base(viewModel, ViewContext.CleanOnMain)
    {
        Parent = parent;
        Type = ScreenRequestType.ChangeScreen;
    }
    
    public ISearchViewModel Parent { get; }

    /// <summary>
    /// Used by Create for URI-based navigation; Parent stays null on this path.
    /// </summary>
    private FilterOptionsMessage(Uri uri) : base(uri) { }
    
    public static FilterOptionsMessage Create(Uri uri)
    {
        return new FilterOptionsMessage(uri);
    }
    
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nvc = new NameValueCollection();
        foreach (var param in parameters)
        {
            // Values are URL-decoded here, so the view model receives plain text.
            nvc.Add(param.Key, WebUtility.UrlDecode(param.Value));
        }
        _query = nvc;
        HandleQueryParameters(nvc);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
        // The stored query is applied once, after the base appearing step, and then cleared, so a
        // later reshow does not apply it again.
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(continueOnCapturedContext: false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model handles the appeared step before the base does, the reverse of the order
        // in OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(continueOnCapturedContext: false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(continueOnCapturedContext: false);
        await base.OnDisappeared(viewHost).ConfigureAwait(continueOnCapturedContext: false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
            // A view model that sets Cancel stops the base disappearing logic from running.
            if (cancelEventArgs.Cancel) return;
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

/*
 * Requests the save-filter screen for a quick filter (with its current name, if any), for a report
 * template item, or from a route URI. Query parameters are URL-decoded into a collection and kept
 * until the screen appears. Because ViewModel may still be null when they arrive, they are
 * replayed to it in OnAppearing and then dropped. Every appearing and disappearing event is
 * forwarded to the view model, which can cancel disappearing. SavedFilterName and
 * InvalidateFilters are settable results for callers to read once the screen is hidden.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Data.Export;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering;

[DorneBex.Core.ScreenMessage]
public class SaveFilterMessage : ScreenChangeMessage<SaveFilterViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query held between ApplyQueryAttributes and the next OnAppearing.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "SaveFilter";

    /// <summary>
    /// Quick-filter request: no view context, hides other screens, and is always flagged as a quick
    /// filter.
    /// </summary>
    public SaveFilterMessage(QuickFilter? quickFilter, string? originalFilterName = null)
        : base(ViewContext.None)
    {
        QuickFilter = quickFilter;
        Type = ScreenRequestType.HideOthers;
        IsQuickFilter = true;
        OriginalFilterName = originalFilterName;
    }

    /// <summary>
    /// Report request: the quick-filter flag and the original name come from the item rather than
    /// being fixed.
    /// </summary>
    public SaveFilterMessage(ReportTemplateViewModel reportItem) : base(ViewContext.CleanOnMain)
    {
        QuickFilter = reportItem.QuickFilter;
        Type = ScreenRequestType.HideOthers;
        ReportTemplate = reportItem.Template;
        IsQuickFilter = reportItem.IsQuickFilter;
        OriginalFilterName = reportItem.Text;
    }

    public QuickFilter? QuickFilter { get; }

    public ReportTemplate? ReportTemplate { get; }

    public string? OriginalFilterName { get; }

    public string? SavedFilterName { get; set; }

    public bool InvalidateFilters { get; set; }

    public bool IsQuickFilter { get; }

    /// <summary>
    /// Route-created requests leave the filter, template and name properties unset. Only Create
    /// calls this constructor.
    /// </summary>
    private SaveFilterMessage(Uri uri) : base(uri)
    {
    }

    public static SaveFilterMessage Create(Uri uri)
    {
        return new SaveFilterMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new();

        foreach(KeyValuePair<string, string> parameter in parameters)
        {
            // Each value is URL-decoded, so "My%20filter" is stored as "My filter".
            nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base class runs first, then the stored query, then the view model's own appearing
        // logic, so the view model sees the parameters before that logic runs.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }

        // Cleared so a reshow does not apply the same parameters again.
        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Here the view model runs before the base class, the reverse of the order used in
        // OnAppearing.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // If the view model cancels, base disappearing is skipped and the screen stays.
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

        // When ViewModel is still null, the parameters reach it only through the stored query in
        // OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

/*
 * Navigation message for the template designer screen, built either in code from a template and an
 * optional database or from a route URI. Query parameters arriving through ApplyQueryAttributes
 * are URL-decoded and applied to the message and to any existing view model. They are also kept so
 * that OnAppearing can hand them to the view model after the base appearing logic runs. Each
 * lifecycle override forwards to the view model, which can cancel a disappearance.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using DorneBex.Licensing;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class TemplateDesignerMessage : ScreenChangeMessage<TemplateDesignerViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query;
    public string RouteName { get; } = "TemplateDesigner";

    public TemplateDesignerMessage() : base(ViewContext.None)
    {
    }

    /// <summary>
    /// With a database, only DatabaseToEdit is set. With just a template, navigation is also
    /// prevented. With both null, the defaults are left unchanged.
    /// </summary>
    public TemplateDesignerMessage(ProjectTemplate templateToEdit, LocalStorageInfo databaseName = null) : this()
    {
        TemplateToEdit = templateToEdit;
        if (databaseName != null)
        {
            DatabaseToEdit = databaseName;

            return;
        }

        if (templateToEdit != null)
        {
            this.IsNavigationPrevented = true;
        }
    }

    public LocalStorageInfo DatabaseToEdit { get; }

    public string SavedTemplateName { get; set; }

    public ProjectTemplate TemplateToEdit { get; }

    private TemplateDesignerMessage(Uri uri) : base(uri)
    {
    }

    public static TemplateDesignerMessage Create(Uri uri)
    {
        return new TemplateDesignerMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nv = new NameValueCollection();
        foreach (var kv in parameters)
        {
            // Values are decoded, so "my%20plan" becomes "my plan"; keys are used as given.
            nv.Add(kv.Key, WebUtility.UrlDecode(kv.Value));
        }
        _query = nv;
        HandleQueryParameters(nv);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
        // Cleared so that a later reshow does not apply the same parameters again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is told of the appearance before the base handler runs, which is the
        // reverse of the order in OnAppearing.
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
            // A cancel set by the view model returns before the base handler is called.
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
        // When this is called from ApplyQueryAttributes before the view model exists, the stored
        // copy reaches the view model in OnAppearing instead.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

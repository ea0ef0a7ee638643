/*
 * A screen-change message, routed by the name "TemplateManager", that opens the template manager
 * view model. It URL-decodes incoming query parameters and passes them on at once when a view
 * model exists. It also keeps them until the screen appears, then hands them to the view model and
 * clears them. Each lifecycle stage is relayed to the view model in a set order around the base
 * class call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
  [RouteHost]
  [ScreenMessage]
  [SuppressMessage("Reflection", "IL2111", Justification = "The entire type hierarchy is decorated which isn't possible to type check.")]
  [SuppressMessage("Reflection", "IL2067", Justification = "The entire type hierarchy is decorated which isn't possible to type check.")]
  public class TemplateManagerMessage : ScreenChangeMessage<TemplateManagerViewModel>, IRoutableScreenRequest
  {
    /// <summary>
    /// Holds the query from the latest ApplyQueryAttributes call until the next appearance, because
    /// the view model may still be null when the route is applied.
    /// </summary>
    private NameValueCollection _query;
    
    public string RouteName { get; } = "TemplateManager";
    
    public TemplateManagerMessage() : base(ViewContext.None) { }
    
    private TemplateManagerMessage(Uri uri) : base(uri) { }
    
    public static TemplateManagerMessage Create(Uri uri) =>
      new(uri);

    /// <summary>
    /// Only values are URL-decoded, so a value "a%20b" is stored as "a b"; keys stay as given.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
      NameValueCollection nameValueCollection = new();
      foreach (KeyValuePair<string, string> keyValuePair in parameters)
        nameValueCollection.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
      
      _query = nameValueCollection;
      HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
      
      if (_query != null)
        ViewModel!.HandleQueryParameters(_query);
      
      // Clearing stops a later reshow from applying the same query again.
      _query = null;
      await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
      // The view model is told first here, and the base class only afterwards.
      await ViewModel!.OnAppeared(this).ConfigureAwait(false);
      await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
      if (ViewModel != null)
        await ViewModel.OnDisappeared(this).ConfigureAwait(false);
      
      await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
      base.HandleQueryParameters(nameValueCollection);
      ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
      if (ViewModel != null)
      {
        await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
        // If the view model cancels, the base disappearing step is skipped and the screen stays.
        if (cancelEventArgs.Cancel)
          return;
      }

      await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }
  }
}

/*
 * Opens the details screen for one hierarchy level and carries that level to its view model. A
 * message is made either from an item, as a new screen request, or from a route Uri through
 * Create, in which case no item is assigned. Route query values are URL-decoded and kept until the
 * screen appears, then handed to the view model once and cleared. The lifecycle overrides forward
 * to the view model in a set order: on appearing the base runs first, on appeared the view model
 * runs first, and a view model that cancels disappearing stops the base step from running.
 */
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class ProjectHierarchyItemDetailsMessage : ScreenChangeMessage<ProjectHierarchyItemDetailsViewModel>, IRoutableScreenRequest
{
   public ProjectHierarchyItemDetailsMessage(ProjectHierarchyItem projectHierarchyItem) : base(ViewContext.None)
   {
      ProjectHierarchyItem = projectHierarchyItem;
      // A message built from an item always asks for a new screen rather than reusing one.
      Type = ScreenRequestType.New;
   }

   /// <summary>
   /// Route-created messages get only the Uri; ProjectHierarchyItem is not assigned here.
   /// </summary>
   private ProjectHierarchyItemDetailsMessage(Uri uri) : base(uri) { }

   public static ProjectHierarchyItemDetailsMessage Create(Uri uri)
   {
      return new ProjectHierarchyItemDetailsMessage(uri);
   }

   public ProjectHierarchyItem ProjectHierarchyItem { get; }

   public string RouteName { get; } = "ProjectHierarchyItemDetails";

   private System.Collections.Specialized.NameValueCollection? _query;

   public void ApplyQueryAttributes(IDictionary<string, string> parameters)
   {
      var nv = new System.Collections.Specialized.NameValueCollection();
      foreach (var kvp in parameters)
      {
         nv.Add(kvp.Key, System.Net.WebUtility.UrlDecode(kvp.Value));
      }

      // The decoded values are stored because the view model may not exist yet, in which case the
      // call below reaches it only through the null-conditional call.
      _query = nv;
      HandleQueryParameters(nv);
   }

   protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

      if (_query is not null)
      {
         // Replays the stored query once the view model exists, and clearing it afterwards keeps a
         // reshow from applying the same parameters again.
         ViewModel.HandleQueryParameters(_query);
      }

      _query = null;

      await ViewModel.OnAppearing(this).ConfigureAwait(false);
   }

   protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      // The view model finishes its appeared work before the base class completes the transition.
      await ViewModel.OnAppeared(this).ConfigureAwait(false);

      await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
   }

   protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
   {
      // A screen can disappear before a view model was attached, so the forwarding is skipped
      // then.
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
         // A cancel from the view model returns before the base step, so the screen stays in
         // place.
         if (cancelEventArgs.Cancel)
         {
            return;
         }
      }

      await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
   }

   // Method used to interface with the Uri based routing service.
   protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
   {
      base.HandleQueryParameters(nameValueCollection);

      ViewModel?.HandleQueryParameters(nameValueCollection);
   }
}

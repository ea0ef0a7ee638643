/*
 * Describes a screen change that opens the NTRIP profile editor, built either from a profile (as a
 * wizard) or from a URI through Create. Query parameters are URL-decoded into a collection, handed
 * to the base and to any current view model, and kept until OnAppearing, when the view model
 * receives them once more before the collection is dropped. Each lifecycle override forwards to
 * the view model, on the set order relative to the base call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// A <see cref="ScreenChangeMessage{TViewModel}"/> that shows the
/// <see cref="EditNtripProfileScreenViewModel"/>.
/// </summary>
[ScreenMessage]
public class EditNtripProfileMessage : ScreenChangeMessage<EditNtripProfileScreenViewModel>, IRoutableScreenRequest
{
   /// <summary>
   /// Decoded parameters from ApplyQueryAttributes; they wait here until the next OnAppearing,
   /// which then clears them.
   /// </summary>
   private NameValueCollection _query;

   /// <summary>
   /// The name of this screen request.
   /// </summary>
   public string RouteName { get; } = nameof(EditNtripProfileMessage).Replace("Message", "");

   /// <summary>
   /// Constructs an instance.
   /// </summary>
   public EditNtripProfileMessage(NtripProfile ntripProfile)
      : base(ViewContext.None)
   {
      NtripProfile = ntripProfile;
      Type = ScreenRequestType.Wizard;
   }

   /// <summary>
   /// The Ntrip Profile being edited.
   /// </summary>
   public NtripProfile NtripProfile { get; }

   /// <summary>
   /// A screen built from a URI leaves NtripProfile null.
   /// </summary>
   private EditNtripProfileMessage(Uri uri) : base(uri) { }

   /// <summary>
   /// Factory for <see cref="EditNtripProfileMessage"/> instances.
   /// </summary>
   public static EditNtripProfileMessage Create(Uri uri)
   {
      return new EditNtripProfileMessage(uri);
   }

   /// <inheritdoc />
   public void ApplyQueryAttributes(IDictionary<string, string> parameters)
   {
      _query = new NameValueCollection();
      foreach (var pair in parameters)
      {
         // Only values are decoded; a key that repeats gains more values under the one name.
         _query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
      }

      HandleQueryParameters(_query);
   }

   /// <inheritdoc />
   protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

      // On a reshow without new parameters, _query is null and the view model gets none.
      if (_query != null)
      {
         ViewModel.HandleQueryParameters(_query);
      }

      _query = null;
      await ViewModel.OnAppearing(this).ConfigureAwait(false);
   }

   /// <inheritdoc />
   protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      await ViewModel.OnAppeared(this).ConfigureAwait(false);
      // The view model is told before the base, unlike OnAppearing, which calls the base first.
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
   protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
                                                bool isReshow, CancelEventArgs cancelEventArgs)
   {
      if (ViewModel is not null)
      {
         await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
         // A cancel set by the view model skips the base call, so the screen stays.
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
      // When there is no view model yet, only the base sees the values here.
      ViewModel?.HandleQueryParameters(nameValueCollection);
   }
}

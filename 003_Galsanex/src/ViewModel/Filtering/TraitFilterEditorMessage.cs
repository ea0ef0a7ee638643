/*
 * Carries the request to open TraitFilterEditorViewModel. It is built either directly from a trait
 * and filter group, or from a URI through Create. Routed query parameters are URL-decoded and
 * passed to the view model at once when one exists. They are also held until OnAppearing, where
 * they are handed to the view model and then dropped. The appearing, appeared, disappearing and
 * disappeared hooks are forwarded to the view model, which can cancel disappearing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Filtering
{
    [ScreenMessage]
    public class TraitFilterEditorMessage : ScreenChangeMessage<TraitFilterEditorViewModel>
		, IRoutableScreenRequest
	{
		public string RouteName { get; } = "TraitFilterEditor";

		public RecordTypeTrait RecordTypeTrait { get; }
		public IRecordTypeFilterGroup FilterGroup { get; }

		private NameValueCollection _query;
		
		public TraitFilterEditorMessage(RecordTypeTrait recordTypeTrait, IRecordTypeFilterGroup filterGroup)
			: base(ViewContext.None)
		{
			RecordTypeTrait = recordTypeTrait;
			FilterGroup = filterGroup;
			// The direct-construction path marks the request Priority; the URI path keeps the base
			// class's request type.
			Type = ScreenRequestType.Priority;
		}

		private TraitFilterEditorMessage(Uri uri) 
			: base(uri) { }

		public static TraitFilterEditorMessage Create(Uri uri)
		{
			return new TraitFilterEditorMessage(uri);
		}

		public void ApplyQueryAttributes(IDictionary<string, string> parameters)
		{
			// The dictionary's keys are unique, so each name in the collection holds exactly one
			// decoded value.
			NameValueCollection nameValueCollection = new NameValueCollection();
			foreach (KeyValuePair<string, string> parameter in parameters)
			{
				nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
			}

			// The collection is kept because ViewModel may still be null here, in which case the
			// call below reaches only the base handler.
			_query = nameValueCollection;
			HandleQueryParameters(nameValueCollection);
		}

		protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
			if (_query != null)
			{
				ViewModel.HandleQueryParameters(_query);
			}
			// Cleared after the first appearance, so a reshow does not apply the same query
			// parameters again.
			_query = null;
			await ViewModel.OnAppearing(this).ConfigureAwait(false);
		}
		
		protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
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
				// A cancel from the view model skips the base handler entirely, so the screen
				// stays.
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
			// Only reaches the view model once it exists. Parameters arriving earlier are
			// delivered through _query in OnAppearing.
			ViewModel?.HandleQueryParameters(nameValueCollection);
		}
    }
}

/*
 * Navigation message that opens the record feed screen, built either from a record with no view
 * context or from a URI. Query attributes are URL-decoded and handled at once, then kept until the
 * next OnAppearing hands them to the view model and drops them. Each lifecycle override forwards
 * to the view model in a fixed order around the base call. On disappearing, the view model can set
 * Cancel to stop the base call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Galsanex.Model;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
	[ScreenMessage]
	public class RecordFeedMessage : ScreenChangeMessage<RecordFeedViewModel>, IRoutableScreenRequest
	{
		/// <summary>
		/// Pending decoded query; non-null only between ApplyQueryAttributes and the next
		/// OnAppearing.
		/// </summary>
		private NameValueCollection? _query;

		public int SearchDepth { get; set; } = 1;

		public string RouteName { get; } = "RecordFeed";

		public RecordFeedMessage(RecordViewModel record)
			: base(ViewContext.None)
		{
			Record = record;
		}

		public RecordViewModel Record { get; }

		public RecordFeedViewModel.Tab StartingTab { get; set; }

		public IReadOnlyList<RecordViewModel> SelectedItems { get; set; }

		private RecordFeedMessage(Uri uri)
			: base(uri)
		{
		}

		public static RecordFeedMessage Create(Uri uri)
		{
			return new RecordFeedMessage(uri);
		}

		/// <summary>
		/// Each value is URL-decoded, so "a%20b" is stored as "a b"; keys are added unchanged.
		/// </summary>
		public void ApplyQueryAttributes(IDictionary<string, string> parameters)
		{
			NameValueCollection queryParameters = new NameValueCollection();

			foreach (KeyValuePair<string, string> parameter in parameters)
			{
				queryParameters.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
			}

			_query = queryParameters;

			HandleQueryParameters(queryParameters);
		}

		protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			// Base runs first, then any pending query, then the view model's own appearing hook.
			await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

			if (_query is not null)
			{
				ViewModel.HandleQueryParameters(_query);
			}

			// Cleared so a later reshow without new attributes does not apply the old query again.
			_query = null;

			await ViewModel.OnAppearing(this).ConfigureAwait(false);
		}

		protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			// View model runs before base here, the reverse of OnAppearing.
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

		protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
		{
			if (ViewModel is not null)
			{
				await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

				// When the view model cancels, base OnDisappearing is not called.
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

			// With no view model yet, only the base class handles the parameters.
			ViewModel?.HandleQueryParameters(nameValueCollection);
		}
	}
}

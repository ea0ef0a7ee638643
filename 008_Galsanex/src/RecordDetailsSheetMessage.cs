/*
 * Carries a request to show the record details sheet, built either from a routed URI with query
 * parameters or directly from a record's screen geometry. Query values are URL-decoded and passed
 * on at once, then kept until the sheet appears so the view model receives them even if it did not
 * exist yet. Each lifecycle override also forwards its step to the view model, whose
 * OnDisappearing can cancel the hide.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.Views.Pages;

namespace Galsanex
{
	using System;
	using Mvvm;

	public class RecordDetailsSheetMessage : SheetMessage<RecordDetailsSheetViewModel>, IRoutableScreenRequest
	{
		/// <summary>
		/// Routed path: Record and ScreenGeometryData stay null on messages built this way.
		/// </summary>
		private RecordDetailsSheetMessage(Uri uri) : base(uri) { }

		public static RecordDetailsSheetMessage Create(Uri uri)
		{
			return new RecordDetailsSheetMessage(uri);
		}

		public string RouteName { get; } = "RecordDetailsSheet";

		private NameValueCollection _query;

		public void ApplyQueryAttributes(IDictionary<string, string> parameters)
		{
			var queryString = new NameValueCollection();
			// Keys from a dictionary are unique, so each key ends up with exactly one decoded
			// value; for example, "a%20b" is stored as "a b".
			foreach (var p in parameters)
				queryString.Add(p.Key, WebUtility.UrlDecode(p.Value));

			_query = queryString;

			HandleQueryParameters(queryString);
		}

		public RecordDetailsSheetMessage(RecordScreenGeometry record) : base(ViewContext.None)
		{
			ScreenGeometryData = record;
			Record = new RecordViewModel(ScreenGeometryData.Data, record.Storage);
			SheetSize = SheetSize.Greedy;
			SheetInteraction = SheetInteraction.Standard;
			ShowSheetThumb = true;
		}

		public RecordViewModel Record { get; }
		public RecordScreenGeometry ScreenGeometryData { get; }

		protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

			if (_query != null)
			{
				ViewModel.HandleQueryParameters(_query);
			}

			// Cleared so that a later showing does not replay the same query.
			_query = null;

			await ViewModel.OnAppearing(this).ConfigureAwait(false);
		}

		protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);

			await ViewModel.OnAppeared(this).ConfigureAwait(false);
		}

		protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
		{
			// The view model is null when none was attached, and then the step goes straight to
			// the base.
			if (ViewModel != null)
				await ViewModel.OnDisappeared(this).ConfigureAwait(false);

			await base.OnDisappeared(viewHost).ConfigureAwait(false);
		}

		protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
		{
			if (ViewModel != null)
			{
				// The view model decides first; when it sets Cancel, the base hide step is
				// skipped.
				await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
				if (cancelEventArgs.Cancel)
					return;
			}


			await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
		}

		protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
		{
			base.HandleQueryParameters(nameValueCollection);

			ViewModel?.HandleQueryParameters(nameValueCollection);
		}
	}
}

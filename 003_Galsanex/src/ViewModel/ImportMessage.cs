/*
 * Carries a request to show the import screen and relays screen lifecycle events to its
 * ImportViewModel. It is built either in code, with an import mode and flow, or from a route URI
 * through Create, where query attributes arrive afterwards. ApplyQueryAttributes URL-decodes those
 * attributes, keeps a copy and passes them on, and OnAppearing hands the kept copy to the view
 * model before dropping it. The lifecycle overrides pair base calls with view model calls, and the
 * view model may veto leaving the screen.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class ImportMessage : ScreenChangeMessage<ImportViewModel>, IRoutableScreenRequest
{
	public string RouteName { get; } = "Import";

	public ImportMessage(ImportMode importMode, ImportFlow flow = ImportFlow.None) : base(ViewContext.None)
	{
		Type = Mvvm.Core.ScreenRequestType.Show;
		Mode = importMode;
		Flow = flow;
	}

	/// <summary>
	/// True only for the Auto flow; None and Advanced both give false.
	/// </summary>
	public bool AutoImport => Flow == ImportFlow.Auto;

	public bool Cancelled { get; internal set; }

	public FilePath? File { get; set; }

	public ImportFlow Flow { get; }

	public ImportMode Mode { get; }

	public ImportOperationOptions? Options { get; set; }

	public RecordType? ParentRecordType { get; set; }

	public Record? Origin { get; set; }

	private NameValueCollection? _query;

	private ImportMessage(System.Uri uri) : base(uri)
	{
	}

	public static ImportMessage? Create(System.Uri uri)
	{
		return new ImportMessage(uri);
	}

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var nameValue = new NameValueCollection();
		foreach (var p in parameters)
		{
			// Values are decoded before they are stored, so "a%20b" reaches the handlers as "a b".
			nameValue.Add(p.Key, System.Net.WebUtility.UrlDecode(p.Value));
		}
		_query = nameValue;
		// If no view model is attached yet, the forward in HandleQueryParameters skips it, and the
		// copy kept in _query is replayed in OnAppearing.
		HandleQueryParameters(nameValue);
	}

	protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		if (_query != null)
		{
			ViewModel.HandleQueryParameters(_query);
		}

		// Cleared so that a later appearance does not reapply the same parameters unless
		// ApplyQueryAttributes runs again.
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
		if (ViewModel != null) await ViewModel.OnDisappeared(this).ConfigureAwait(false);

		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}

	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
	{
		if (ViewModel != null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
			// A cancel from the view model returns before the base handler runs, so the screen is
			// not left.
			if (cancelEventArgs.Cancel) return;
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}

	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);

		ViewModel?.HandleQueryParameters(nameValueCollection);
	}

	public enum ImportFlow
	{
		None,
		Auto,
		Advanced
	}
}

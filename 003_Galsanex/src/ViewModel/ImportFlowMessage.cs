using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Net;
using System.Threading.Tasks;

namespace Galsanex.ViewModel;

/// <summary>
/// Modal screen request for the import flow; callers read File, SelectedMode and
/// AdvancedCustomizationSelected from it after the screen has closed.
/// </summary>
[ScreenMessage]
public class ImportFlowMessage : ScreenChangeMessage<ImportFlowViewModel>, IRoutableScreenRequest
{
	/// <summary>
	/// Query parameters held until the view model exists; replayed once in OnAppearing and then
	/// cleared.
	/// </summary>
	private NameValueCollection _query;

	public string RouteName { get; } = "ImportFlow";

	public ImportFlowMessage() : base(ViewContext.None)
	{
		this.Type = ScreenRequestType.Modal;
	}

	/// <summary>
	/// Whether the user selected the Advanced Customization option (vs Quick Import), or null if not specified.
	/// </summary>
	public bool? AdvancedCustomizationSelected { get; set; }

	/// <summary>
	/// The file that the user selected to import, or null if the user opted to perform a new collection or
	/// closed without importing any data.
	/// </summary>
	public FilePath File { get; internal set; }

	/// <summary>
	/// The import mode the user selected.
	/// </summary>
	public ImportMode? SelectedMode { get; internal set; }

	/// <summary>
	/// Used by Create when the screen is reached by route rather than constructed directly.
	/// </summary>
	private ImportFlowMessage(Uri uri) : base(uri) { }

	/// <summary>
	/// Create a new request with the specified Uri.
	/// </summary>
	/// <param name="uri"></param>
	/// <returns></returns>
	public static ImportFlowMessage Create(Uri uri)
	{
		return new ImportFlowMessage(uri);
	}

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var collection = new NameValueCollection();
		foreach (var kvp in parameters)
		{
			// Values are URL-decoded before use, so handlers see plain text rather than
			// percent-encoded strings.
			collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
		}

		_query = collection;
		// The view model may not be attached yet, so this may only reach the base; the stored copy
		// covers that case.
		HandleQueryParameters(collection);
	}

	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		if (_query != null)
		{
			// Replays parameters that arrived before the view model was attached, so
			// HandleQueryParameters sees them before its OnAppearing runs.
			this.ViewModel.HandleQueryParameters(_query);
		}

		// Cleared so a reshow does not apply the same parameters a second time.
		_query = null;
		await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
	}

	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// The view model goes first here, the reverse of OnAppearing, so its appeared logic runs
		// before the base finishes.
		await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
		await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
	}

	protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
	{
		if (this.ViewModel != null)
		{
			await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
		}

		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}

	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
	{
		if (this.ViewModel != null)
		{
			await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
			// A view model that sets Cancel keeps the screen open; the base is skipped so it does
			// not act on a disappearance that never happens.
			if (cancelEventArgs.Cancel)
			{
				// Cancelled, don't fire OnDisappearing of base or builder.
				return;
			}
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}
	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);
		this.ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}

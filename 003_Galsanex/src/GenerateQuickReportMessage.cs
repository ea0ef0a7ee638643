/*
 * Opens the quick-report view model as a popup dialog, built either from a report template or from
 * a URI route. Query parameters arriving through navigation are URL-decoded and passed straight to
 * the base and the view model. They are also kept until the screen appears, when the view model
 * receives them again. Lifecycle overrides forward each appearing and disappearing stage to the
 * view model, and the view model can cancel disappearing before the base runs.
 */
namespace Galsanex;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.ViewModel;

/// <summary>
/// A message to generate a report based on the provided template.
/// </summary>
[ScreenMessage]
public class GenerateQuickReportMessage : ScreenChangeMessage<GenerateQuickReportViewModel>, IRoutableScreenRequest
{
	/// <summary>
	/// Holds the decoded query from ApplyQueryAttributes until the next OnAppearing replays it to
	/// the view model; null means nothing is pending.
	/// </summary>
	private NameValueCollection _query;
	public string RouteName { get; } = "GenerateQuickReport";

	public GenerateQuickReportMessage(ReportTemplate template)
		: base(ViewContext.None)
	{
		Template = template;
		Type = ScreenRequestType.Dialog;
		Animation = AnimationType.Popup;
	}

	public string ExportLocation { get; set; }

	public bool FixedReportItems { get; set; }

	public bool IncludeMap { get; set; }

	public bool IsExistingTemplate { get; set; }

	public string Name { get; set; }

	public IReadOnlyList<RecordViewModel> PrefetchedData { get; set; }

	public ReportTemplate Template { get; }

	private GenerateQuickReportMessage(System.Uri uri) : base(uri)
	{
	}

	public static GenerateQuickReportMessage Create(System.Uri uri)
	{
		return new GenerateQuickReportMessage(uri);
	}

	/// <summary>
	/// Applies the query parameters supplied through navigation.
	/// </summary>
	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var col = new NameValueCollection();
		foreach (var kv in parameters)
		{
			// Values are URL-decoded, so "a%20b" becomes "a b", while keys stay as given; adding a
			// repeated key appends a value instead of replacing it.
			col.Add(kv.Key, WebUtility.UrlDecode(kv.Value));
		}
		_query = col;

		HandleQueryParameters(col);
	}

	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		if (_query != null)
		{
			ViewModel.HandleQueryParameters(_query);
		}
		// Cleared after use so a later reshow does not apply the same parameters again.
		_query = null;
		await ViewModel.OnAppearing(this).ConfigureAwait(false);
	}

	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// Runs the view model before the base here, the reverse of the order in OnAppearing.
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

	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
	{
		if (ViewModel != null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
			// When the view model sets Cancel, the base disappearing step is skipped.
			if (cancelEventArgs.Cancel) return;
		}
		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}

	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);
		// ViewModel can still be null here; in that case it gets the parameters from _query in
		// OnAppearing.
		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}

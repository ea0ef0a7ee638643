/*
 * Routes to the export options screen and passes query parameters and lifecycle events on to its
 * view model. Query values are URL-decoded and held in a field until the screen appears. They are
 * then handed to the view model once and cleared. On appearing, base handling runs before the view
 * model; on appeared, the view model runs first. On disappearing, the view model may cancel, which
 * skips base handling.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class ExportOptionsMessage : ScreenChangeMessage<ExportOptionsViewModel>, IRoutableScreenRequest
{
	/// <inheritdoc />
	public string RouteName { get; } = "ExportOptions";

	/// <summary>
	/// Pending decoded query. Null means there is nothing left to apply.
	/// </summary>
	private NameValueCollection? _query;

	public ExportOptionsMessage() : base(ViewContext.None)
	{
		Type = ScreenRequestType.Pop;
	}

	private ExportOptionsMessage(Uri uri) : base(uri)
	{
	}

	public static ExportOptionsMessage Create(Uri uri)
	{
		return new ExportOptionsMessage(uri);
	}

	/// <inheritdoc />
	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var nameValueCollection = new NameValueCollection();
		foreach (var pair in parameters)
			nameValueCollection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));

		_query = nameValueCollection;
		HandleQueryParameters(nameValueCollection);
	}

	/// <inheritdoc />
	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
		if (_query != null) ViewModel.HandleQueryParameters(_query);
		// Cleared so that a reshow does not apply the same query again.
		_query = null;
		await ViewModel.OnAppearing(this).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await ViewModel.OnAppeared(this).ConfigureAwait(false);
		await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
	{
		if(ViewModel != null)
			await ViewModel.OnDisappeared(this).ConfigureAwait(false);
		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
		CancelEventArgs cancelEventArgs)
	{
		if (ViewModel != null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
			// If the view model set Cancel, base disappearing is skipped and the screen stays.
			if (cancelEventArgs.Cancel) return;
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);

		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace Galsanex.ViewModel;

/// <summary>
/// Message to request viewing the sort options screen.
/// </summary>
[ScreenMessage]
public class SortOptionsMessage : ScreenChangeMessage<SortOptionsViewModel>, IRoutableScreenRequest
{
	private NameValueCollection? _query;

	/// <inheritdoc />
	public string RouteName { get; } = "SortOptions";

	/// <summary>
	/// Initializes a new instance of the <see cref="SortOptionsMessage"/> class.
	/// </summary>
	public SortOptionsMessage(ISortOptionHost parent) : base(ViewContext.None)
	{
		Parent = parent;
		// Created from a parent this way, the sort screen opens as a global modal; the URI
		// constructor leaves Parent null.
		Type = ScreenRequestType.ModalGlobal;
	}

	/// <summary>
	/// Gets the parent of the <see cref="SortOptionsViewModel"/>.
	/// </summary>
	public ISortOptionHost Parent { get; }

	private SortOptionsMessage(Uri uri) : base(uri)
	{
	}

	/// <summary>
	/// Create the message from the given URI.
	/// </summary>
	public static SortOptionsMessage Create(Uri uri)
	{
		return new SortOptionsMessage(uri);
	}

	/// <inheritdoc />
	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var nameValueCollection = new NameValueCollection();

		foreach (var kvp in parameters)
		{
			// Values are URL-decoded once here; a key repeated in the input would hold several
			// values in the collection.
			nameValueCollection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
		}
		
		// Kept so the view model receives the parameters in OnAppearing if it does not yet exist
		// at this point.
		_query = nameValueCollection;
		HandleQueryParameters(nameValueCollection);
	}

	/// <summary>
	/// Creates a screen for this message.
	/// </summary>
	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		if (_query != null)
		{
			// Replayed after the base appearing step, which is expected to have set ViewModel,
			// then cleared so a reshow does not apply it again.
			ViewModel!.HandleQueryParameters(_query);
			_query = null;
		}

		await ViewModel!.OnAppearing(this).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates the screen after it has appeared.
	/// </summary>
	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// The view model handles appearance before the base step runs, the reverse of OnAppearing.
		await ViewModel!.OnAppeared(this).ConfigureAwait(false);
		await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates the screen after it has disappeared.
	/// </summary>
	protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
	{
		if (ViewModel is not null)
		{
			await ViewModel.OnDisappeared(this).ConfigureAwait(false);
		}

		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}

	/// <summary>
	/// Disposes of screen resources before it is hidden.
	/// </summary>
	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
	{
		if (ViewModel is not null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

			// When the view model cancels, the base disappearing step is skipped so the screen
			// stays shown.
			if (cancelEventArgs.Cancel)
			{
				return;
			}
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}

	/// <summary>
	/// Handles the name value collection for the <see cref="SortOptionsMessage"/>.
	/// </summary>
	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);
		// ViewModel may be null when this runs from ApplyQueryAttributes; the stored query covers
		// that case.
		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}

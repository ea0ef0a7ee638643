using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// Which choice the user made on the import preview screen.
/// </summary>
public enum ImportPreviewChoice
{
	/// <summary>
	/// The user confirmed the preview and wants to save the imported data (e.g. start the sync wizard).
	/// </summary>
	Confirmed,
	/// <summary>
	/// The user wants to go back to the import wizard and choose a different file.
	/// </summary>
	ChooseDifferent,
	/// <summary>
	/// The user cancelled (e.g. closed the window without confirming).
	/// </summary>
	Cancel
}

/// <summary>
/// Modal preview of imported geometry; the caller reads Choice once the screen has closed.
/// </summary>
[ScreenMessage]
public class ImportPreviewMessage : ScreenChangeMessage<ImportPreviewViewModel>, IRoutableScreenRequest
{
	/// <summary>
	/// Query parameters kept until the view model is attached, then replayed once in OnAppearing
	/// and cleared.
	/// </summary>
	private NameValueCollection _query;

	/// <summary>
	/// The choice the user made when the preview ended. Check this after the preview has closed. Defaults to <see cref="ImportPreviewChoice.Cancel"/> if the window was closed without an explicit choice.
	/// </summary>
	public ImportPreviewChoice Choice { get; internal set; } = ImportPreviewChoice.Cancel;

	public string RouteName { get; } = "ImportPreview";

	/// <summary>
	/// No arguments are validated; the message carries them to the view model as given.
	/// </summary>
	public ImportPreviewMessage(IReadOnlyList<IGeometry> geometries, string color, string coordinateSystemName, bool isOutline, int featureCount, string mismatchHint, IGeometry intendedRegionGeometry, string intendedRegionName, bool isOutOfBounds) : base(ViewContext.None)
	{
		this.Type = ScreenRequestType.Modal;
		Geometries = geometries;
		Color = color;
		CoordinateSystemName = coordinateSystemName;
		IsOutline = isOutline;
		FeatureCount = featureCount;
		MismatchHint = mismatchHint;
		IntendedRegionGeometry = intendedRegionGeometry;
		IntendedRegionName = intendedRegionName;
		IsOutOfBounds = isOutOfBounds;
	}

	/// <summary>
	/// The geometries to draw as the import preview.
	/// </summary>
	public IReadOnlyList<IGeometry> Geometries { get; }

	/// <summary>
	/// Hex color for the preview (e.g. from preview definition's Export.Color).
	/// </summary>
	public string Color { get; }

	/// <summary>
	/// Display name of the coordinate system used for the preview (for the caption).
	/// </summary>
	public string CoordinateSystemName { get; }

	/// <summary>
	/// True when the preview definition uses outlines; the view should show only line geometry.
	/// </summary>
	public bool IsOutline { get; }

	/// <summary>
	/// Number of features in the preview; with <see cref="IsOutline"/>, used to show a count in the caption when extent-only.
	/// </summary>
	public int FeatureCount { get; }

	/// <summary>
	/// Set when the import file's bounds don't overlap the active project region (so the user is viewing different data). When non-null, the VM shows an extra confirmation when the user taps Confirm.
	/// </summary>
	public string MismatchHint { get; }

	/// <summary>
	/// Geometry of the active project region (EPSG:4326), for the mini-map.
	/// </summary>
	public IGeometry IntendedRegionGeometry { get; }

	/// <summary>
	/// Display name of the active project region, for the mini-map label.
	/// </summary>
	public string IntendedRegionName { get; }

	/// <summary>
	/// True when the import file's CRS doesn't overlap the active project region.
	/// </summary>
	public bool IsOutOfBounds { get; }

	/// <summary>
	/// Route-based construction leaves every preview property at its default: null geometries, zero
	/// count, not out of bounds.
	/// </summary>
	private ImportPreviewMessage(Uri uri) : base(uri) { }

	/// <summary>
	/// Create a new request with the specified Uri.
	/// </summary>
	public static ImportPreviewMessage Create(Uri uri)
	{
		return new ImportPreviewMessage(uri);
	}

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var collection = new NameValueCollection();
		foreach (var kvp in parameters)
		{
			// URL-decoded before being stored and handed to the view model.
			collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
		}

		_query = collection;
		HandleQueryParameters(collection);
	}

	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		if (_query != null)
		{
			// Replayed before the view model's OnAppearing so it sees parameters that arrived
			// before it was attached.
			this.ViewModel.HandleQueryParameters(_query);
		}

		// Cleared so a reshow does not apply them again.
		_query = null;
		await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
	}

	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// The view model runs before the base, so map loading in its OnAppeared happens inside
		// this step.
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
			// Cancellation keeps the screen open, so the base disappearing step is skipped.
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
		this.ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}
